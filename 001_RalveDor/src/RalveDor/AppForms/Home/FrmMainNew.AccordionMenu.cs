/*
 * Builds the form's side navigation in an accordion control and releases the form's designer
 * components on disposal. BuildAccordionMenu empties the control, rewires its click and expand
 * handlers, creates one leaf per menu entry through CreateLeafElement, and gathers leaves into
 * titled groups through CreateGroupElement. It then attaches a dashboard leaf plus the groups as
 * the top level. Most entries are stored in form fields, so they stay reachable from the rest of
 * the form after the build; a few are locals identified only by a Tag string. After the tree is
 * attached, selected entries are hidden and developer-only visibility is applied from the
 * developer gate's session state.
 */
using RalveDor.AppClasses;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Partner;
using DevExpress.XtraBars.Navigation;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : DevExpress.XtraEditors.XtraForm, IMelroliaMainWindow, ItemEditor.IMainNavigationHost
    {
        //**********************************************************
        #region Methods

        /// <summary>بناء قائمة الـAccordion الرئيسية بكل المجموعات والعناصر.</summary>
        private void BuildAccordionMenu()
        {
            // Removes every top-level element before rebuilding, so a second call replaces the
            // menu instead of appending another copy of all twenty top-level entries. Child leaves
            // hang off their group's own element list rather than this collection, so clearing the
            // top level detaches them too.
            accordionControl1.Elements.Clear();
            // Unsubscribing before subscribing keeps exactly one OnElementClick registration
            // however many times the menu is rebuilt. Removing a handler that was never attached
            // is a no-op for C# events, so the first call is harmless. Without the removal, two
            // builds would attach it twice and a single click would run the handler twice.
            accordionControl1.ElementClick -= OnElementClick;
            accordionControl1.ElementClick += OnElementClick;
            // Same one-subscription pattern for OnExpandStateChanged. Both handler pairs are
            // rewired before any element is created, so no element is ever added while the control
            // lacks its handlers.
            accordionControl1.ExpandStateChanged -= OnExpandStateChanged;
            accordionControl1.ExpandStateChanged += OnExpandStateChanged;

            // Each CreateLeafElement call builds a new leaf from two localized strings, a name and
            // a caption, and stores it in a form field. On a rebuild the field is overwritten with
            // the new instance. Any reference copied from an earlier build therefore points to an
            // element that the opening Clear has already taken out of the accordion.
            navBarItemCompanyInfo = CreateLeafElement(Localization2.UiStrings.CompanyInfoName(), Localization2.UiStrings.CompanyInfoCaption());
            navBarItemStores = CreateLeafElement(Localization2.UiStrings.StoresName(), Localization2.UiStrings.StoresCaption());
            navBarItemUnits = CreateLeafElement(Localization2.UiStrings.UnitsName(), Localization2.UiStrings.UnitsCaption());
            navBarItemItemCategories = CreateLeafElement(Localization2.UiStrings.ItemCategoriesName(), Localization2.UiStrings.ItemCategoriesCaption());
            navBarItemCostCenters = CreateLeafElement(Localization2.UiStrings.CostCentersName(), Localization2.UiStrings.CostCentersCaption());
            navBarItemAddProjectQuick = CreateLeafElement(Localization2.UiStrings.AddProjectQuickName(), Localization2.UiStrings.AddProjectQuickCaption());
            navBarItemFiscalYears = CreateLeafElement(Localization2.UiStrings.FiscalYearsName(), Localization2.UiStrings.FiscalYearsCaption());
            navBarItemCurrencies = CreateLeafElement(Localization2.UiStrings.CurrenciesName(), Localization2.UiStrings.CurrenciesCaption());
            // Creation order does not set display order; only the array passed to
            // CreateGroupElement does. ExchangeRates is created after CurrencyRevaluation here,
            // yet it appears above it in the setup group.
            navBarItemCurrencyRevaluation = CreateLeafElement(Localization2.UiStrings.CurrencyRevaluationName(), Localization2.UiStrings.CurrencyRevaluationCaption());
            navBarItemExchangeRates = CreateLeafElement(Localization2.UiStrings.ExchangeRatesName(), Localization2.UiStrings.ExchangeRatesCaption());
            // Groups take a name, a caption, an SVG image from the app image resources, and the
            // ordered array of children. The array order is the on-screen order inside the group.
            // Setup holds seven children, opening with company info and then cost centers.
            AccordionControlElement setupGroup = CreateGroupElement(Localization2.UiStrings.SetupGroupName(), Localization2.UiStrings.SetupGroupCaption(), global::App.ImageResources.bo_address1, new AccordionControlElement[] { navBarItemCompanyInfo, navBarItemCostCenters, navBarItemAddProjectQuick, navBarItemFiscalYears, navBarItemCurrencies, navBarItemExchangeRates, navBarItemCurrencyRevaluation });

            // The accounts block creates entries for two groups: account and party entries go to
            // accountsGroup, and asset, payroll, provision, reconciliation and closing runs go to
            // financialOperationsGroup.
            navBarItemAccountCategories = CreateLeafElement(Localization2.UiStrings.AccountCategoriesName(), Localization2.UiStrings.AccountCategoriesCaption());
            navBarItemAccounts = CreateLeafElement(Localization2.UiStrings.AccountsName(), Localization2.UiStrings.AccountsCaption());
            navBarItemPartyAccountsReview = CreateLeafElement(Localization2.UiStrings.PartyAccountsReviewName(), Localization2.UiStrings.PartyAccountsReviewCaption());
            navBarItemWhatsAppHub = CreateLeafElement(Localization2.UiStrings.WhatsAppHubName(), Localization2.UiStrings.WhatsAppHubCaption());
            navBarItemAddAccount = CreateLeafElement(Localization2.UiStrings.AddAccountName(), Localization2.UiStrings.AddAccountCaption());
            navBarItemAddSupplier = CreateLeafElement(Localization2.UiStrings.AddSupplierName(), Localization2.UiStrings.AddSupplierCaption());
            navBarItemAddCustomer = CreateLeafElement(Localization2.UiStrings.AddCustomerName(), Localization2.UiStrings.AddCustomerCaption());
            navBarItemAddEmployee = CreateLeafElement(Localization2.UiStrings.AddEmployeeName(), Localization2.UiStrings.AddEmployeeCaption());
            navBarItemAddCashBox = CreateLeafElement(Localization2.UiStrings.AddCashBoxName(), Localization2.UiStrings.AddCashBoxCaption());
            navBarItemAccountsQuickHub = CreateLeafElement(Localization2.UiStrings.AccountsQuickHubName(), Localization2.UiStrings.AccountsQuickHubCaption());
            navBarItemManualBalances = CreateLeafElement(Localization2.UiStrings.ManualBalancesName(), Localization2.UiStrings.ManualBalancesCaption());
            navBarItemPostingAccountRules = CreateLeafElement(Localization2.UiStrings.PostingAccountRulesName(), Localization2.UiStrings.PostingAccountRulesCaption());
            navBarItemPaymentCardTypes = CreateLeafElement(Localization2.UiStrings.PaymentCardTypesName(), Localization2.UiStrings.PaymentCardTypesCaption());
            navBarItemAssetCards = CreateLeafElement(Localization2.UiStrings.AssetCardsName(), Localization2.UiStrings.AssetCardsCaption());
            navBarItemInvestmentProperty = CreateLeafElement(Localization2.UiStrings.InvestmentPropertyName(), Localization2.UiStrings.InvestmentPropertyCaption());
            navBarItemDepreciationRun = CreateLeafElement(Localization2.UiStrings.DepreciationRunName(), Localization2.UiStrings.DepreciationRunCaption());
            navBarItemInstallmentInterestAmortization = CreateLeafElement(Localization2.UiStrings.InstallmentInterestAmortizationName(), Localization2.UiStrings.InstallmentInterestAmortizationCaption());
            // Captions do not all come from one source. This entry and the payroll entry below
            // take their captions from Messages.MessageTexts, while their names still come from
            // Localization2.UiStrings. Changing the caption text of these two entries therefore
            // means editing the message texts, not the UI strings.
            navBarItemAssetDisposal = CreateLeafElement(Localization2.UiStrings.AssetDisposalName(), Messages.MessageTexts.AssetDisposalCaption());
            navBarItemProvisionsWizard = CreateLeafElement(Localization2.UiStrings.ProvisionsWizardName(), Localization2.UiStrings.ProvisionsWizardCaption());
            navBarItemAccountReconciliation = CreateLeafElement(Localization2.UiStrings.AccountReconciliationName(), Localization2.UiStrings.AccountReconciliationCaption());
            navBarItemDeferredTax = CreateLeafElement(Localization2.UiStrings.DeferredTaxName(), Localization2.UiStrings.DeferredTaxCaption());
            navBarItemPayroll = CreateLeafElement(Localization2.UiStrings.PayrollName(), Messages.MessageTexts.PayrollCaption());
            navBarItemProjectRevenue = CreateLeafElement(Localization2.UiStrings.ProjectRevenueName(), Localization2.UiStrings.ProjectRevenueCaption());
            navBarItemFinancialPackage = CreateLeafElement(Localization2.UiStrings.FinancialPackageName(), Localization2.UiStrings.FinancialPackageCaption());
            navBarItemFiscalYearsClosing = CreateLeafElement(Localization2.UiStrings.FiscalYearsClosingName(), Localization2.UiStrings.FiscalYearsClosingCaption());
            // Twelve children in array order. PaymentCardTypes is listed before ManualBalances and
            // PostingAccountRules even though it was created after both, so it appears above them
            // in the group.
            AccordionControlElement accountsGroup = CreateGroupElement(Localization2.UiStrings.AccountsGroupName(), Localization2.UiStrings.AccountsGroupCaption(), global::App.ImageResources.bo_invoice2, new AccordionControlElement[] { navBarItemAccounts, navBarItemPartyAccountsReview, navBarItemWhatsAppHub, navBarItemAddAccount, navBarItemAddSupplier, navBarItemAddCustomer, navBarItemAddEmployee, navBarItemAddCashBox, navBarItemAccountsQuickHub, navBarItemPaymentCardTypes, navBarItemManualBalances, navBarItemPostingAccountRules });
            // This group is built here, but the final AddRange places it after the journals group,
            // because top-level order comes only from that array and not from when a group is
            // created. Its twelve children span assets, investment property, depreciation,
            // disposal, amortization, provisions, payroll, project revenue, deferred tax,
            // reconciliation, closing and the financial package. It shares the chartsplinearea
            // image with the financial statements group.
            AccordionControlElement financialOperationsGroup = CreateGroupElement(Localization2.UiStrings.FinancialOperationsGroupName(), Localization2.UiStrings.FinancialOperationsGroupCaption(), global::App.ImageResources.chartsplinearea, new AccordionControlElement[] { navBarItemAssetCards, navBarItemInvestmentProperty, navBarItemDepreciationRun, navBarItemAssetDisposal, navBarItemInstallmentInterestAmortization, navBarItemProvisionsWizard, navBarItemPayroll, navBarItemProjectRevenue, navBarItemDeferredTax, navBarItemAccountReconciliation, navBarItemFiscalYearsClosing, navBarItemFinancialPackage });

            // A leaf created in this block need not join the group built right after it.
            // BulkPriceUpdate and ReplProfiles go to the items group, and InstallmentProfit and
            // ReplReports go to the operational reports group; both of those groups are built
            // further down.
            navBarItemTransfer = CreateLeafElement(Localization2.UiStrings.TransferName(), Localization2.UiStrings.TransferCaption());
            navBarItemTransferReview = CreateLeafElement(Localization2.UiStrings.TransferReviewName(), Localization2.UiStrings.TransferReviewCaption());
            navBarItemProductionOrder = CreateLeafElement(Localization2.UiStrings.ProductionOrderName(), Localization2.UiStrings.ProductionOrderCaption());
            navBarItemProductionBoard = CreateLeafElement(Localization2.UiStrings.ProductionBoardName(), Localization2.UiStrings.ProductionBoardCaption());
            navBarItemWorkshopWorkers = CreateLeafElement(Localization2.UiStrings.WorkshopWorkersName(), Localization2.UiStrings.WorkshopWorkersCaption());
            navBarItemWorkshopReport = CreateLeafElement(Localization2.UiStrings.WorkshopReportName(), Localization2.UiStrings.WorkshopReportCaption());
            navBarItemStockCount = CreateLeafElement(Localization2.UiStrings.StockCountName(), Localization2.UiStrings.StockCountCaption());
            navBarItemBulkPriceUpdate = CreateLeafElement(Localization2.UiStrings.BulkPriceUpdateName(), Localization2.UiStrings.BulkPriceUpdateCaption());
            navBarItemInstallmentProfit = CreateLeafElement(Localization2.UiStrings.InstallmentProfitName(), Localization2.UiStrings.InstallmentProfitCaption());
            navBarItemReplenishment = CreateLeafElement(Localization2.UiStrings.ReplenishmentName(), Localization2.UiStrings.ReplenishmentCaption());
            navBarItemImportTracking = CreateLeafElement(Localization2.UiStrings.ImportTrackingName(), Localization2.UiStrings.ImportTrackingCaption());
            navBarItemReplProfiles = CreateLeafElement(Localization2.UiStrings.ReplProfilesName(), Localization2.UiStrings.ReplProfilesCaption());
            navBarItemReplReports = CreateLeafElement(Localization2.UiStrings.ReplReportsName(), Localization2.UiStrings.ReplReportsCaption());
            // This stores entry is a local, not a field, and it is the instance the warehouses
            // group receives.
            AccordionControlElement storesElement = CreateLeafElement(Localization2.UiStrings.StoresName(), Localization2.UiStrings.StoresCaption());
            // typeof(FrmStore).Name yields the plain class name without its namespace. The element
            // therefore carries a string identity in Tag instead of being reachable through a
            // field. Renaming the FrmStore class changes this Tag value along with it.
            storesElement.Tag = typeof(FrmStore).Name;
            navBarItemLettersOfCredit = CreateLeafElement(Localization2.UiStrings.LettersOfCreditName(), Localization2.UiStrings.LettersOfCreditCaption());
            // The warehouses group takes StoresCaption as its caption, the same caption text as
            // the stores entry inside it. Its seven children open with the tagged stores element,
            // and TransferReview is listed ahead of Transfer.
            AccordionControlElement warehousesGroup = CreateGroupElement(Localization2.UiStrings.WarehousesGroupName(), Localization2.UiStrings.StoresCaption(), global::App.ImageResources.shopping_store, new AccordionControlElement[] { storesElement, navBarItemTransferReview, navBarItemTransfer, navBarItemStockCount, navBarItemReplenishment, navBarItemImportTracking, navBarItemLettersOfCredit });
            // Unlike the other groups, the manufacturing group is kept in a field rather than a
            // local, so it stays reachable after this method returns; each rebuild replaces it
            // with the new group. It uses the same bo_product_group5 image as the items group.
            navGroupManufacturing = CreateGroupElement(Localization2.UiStrings.ManufacturingGroupName(), Localization2.UiStrings.ManufacturingGroupCaption(), global::App.ImageResources.bo_product_group5, new AccordionControlElement[] { navBarItemProductionOrder, navBarItemProductionBoard, navBarItemWorkshopWorkers, navBarItemWorkshopReport });

            // The items block mixes field-backed leaves with two more tagged locals. Warranty
            // tracking, created here, goes to the operational reports group rather than the items
            // group.
            navBarItemSearch = CreateLeafElement(Localization2.UiStrings.SearchName(), Localization2.UiStrings.SearchCaption());
            navBarItemItems = CreateLeafElement(Localization2.UiStrings.ItemsName(), Localization2.UiStrings.ItemsCaption());
            navBarItemAddItem = CreateLeafElement(Localization2.UiStrings.AddItemName(), Localization2.UiStrings.AddItemCaption());
            navBarItemAddItemQuick = CreateLeafElement(Localization2.UiStrings.AddItemQuickName(), Localization2.UiStrings.AddItemQuickCaption());
            navBarItemPriceLabelBlue = CreateLeafElement(Localization2.UiStrings.PriceLabelBlueName(), Localization2.UiStrings.PriceLabelBlueCaption());
            navBarItemBarcode = CreateLeafElement(Localization2.UiStrings.BarcodeName(), Localization2.UiStrings.BarcodeCaption());
            navBarItemScaleProfiles = CreateLeafElement(Localization2.UiStrings.ScaleProfilesName(), Messages.MessageTexts.ScaleProfilesCaption());
            navBarItemsMoveCategory = CreateLeafElement(Localization2.UiStrings.ItemsMoveCategoryName(), Localization2.UiStrings.ItemsMoveCategoryCaption());
            navBarItemItemSerials = CreateLeafElement(Localization2.UiStrings.ItemSerialsName(), Localization2.UiStrings.ItemSerialsCaption());
            navBarItemWarrantyTracking = CreateLeafElement(Localization2.UiStrings.WarrantyTrackingName(), Localization2.UiStrings.WarrantyTrackingCaption());
            navBarItemWarrantyPolicies = CreateLeafElement(Localization2.UiStrings.WarrantyPoliciesName(), Localization2.UiStrings.WarrantyPoliciesCaption());
            AccordionControlElement itemCategoriesElement = CreateLeafElement(Localization2.UiStrings.ItemCategoriesName(), Localization2.UiStrings.ItemCategoriesCaption());
            // As with stores, Tag holds the plain type name, here of FrmItemCat. This tagged local
            // is the instance placed in the items group.
            itemCategoriesElement.Tag = typeof(FrmItemCat).Name;
            AccordionControlElement unitsElement = CreateLeafElement(Localization2.UiStrings.UnitsName(), Localization2.UiStrings.UnitsCaption());
            // Tag holds the plain type name of FrmUnits. This local is the units instance listed
            // in the items group array.
            unitsElement.Tag = typeof(FrmUnits).Name;
            // Thirteen children. The two tagged locals sit in the middle of the list, and
            // BulkPriceUpdate and ReplProfiles from the warehouse block are included after units.
            AccordionControlElement itemsGroup = CreateGroupElement(Localization2.UiStrings.ItemsGroupName(), Localization2.UiStrings.ItemsGroupCaption(), global::App.ImageResources.bo_product_group5, new AccordionControlElement[] { navBarItemSearch, navBarItemItems, navBarItemAddItem, navBarItemAddItemQuick, navBarItemPriceLabelBlue, navBarItemBarcode, itemCategoriesElement, navBarItemsMoveCategory, unitsElement, navBarItemBulkPriceUpdate, navBarItemReplProfiles, navBarItemItemSerials, navBarItemWarrantyPolicies });

            navBarItemInvoiceReview = CreateLeafElement(Localization2.UiStrings.InvoiceReviewName(), Localization2.UiStrings.InvoiceReviewCaption());
            navBarItemInvoicePayment = CreateLeafElement(Localization2.UiStrings.InvoicePaymentName(), Localization2.UiStrings.InvoicePaymentCaption());
            navBarItemInstallments = CreateLeafElement(Localization2.UiStrings.InstallmentsName(), Localization2.UiStrings.InstallmentsCaption());
            // Three children. InvoicePayment is hidden after the tree is attached, so the group
            // shows two entries unless something later makes it visible again.
            AccordionControlElement invoicesGroup = CreateGroupElement(Localization2.UiStrings.InvoicesGroupName(), Localization2.UiStrings.InvoicesGroupCaption(), global::App.ImageResources.bo_contract, new AccordionControlElement[] { navBarItemInvoiceReview, navBarItemInvoicePayment, navBarItemInstallments });

            navBarItemSaleOffer = CreateLeafElement(Localization2.UiStrings.SaleOfferName(), Localization2.UiStrings.SaleOfferCaption());
            // The sale invoice caption comes from SimplifiedInvoiceTitle, and the purchase invoice
            // further down uses TaxInvoiceTitle, rather than the usual matching *Caption string.
            // Editing these captions means editing those title strings.
            navBarItemSaleInvoice = CreateLeafElement(Localization2.UiStrings.SaleInvoiceName(), Localization2.UiStrings.SimplifiedInvoiceTitle());
            navBarItemSaleReturn = CreateLeafElement(Localization2.UiStrings.SaleReturnName(), Localization2.UiStrings.SaleReturnCaption());
            navBarItemPOS = CreateLeafElement(Localization2.UiStrings.PosName(), Localization2.UiStrings.PosCaption());
            navBarItemPosShiftCenter = CreateLeafElement(Localization2.UiStrings.PosShiftCenterName(), Localization2.UiStrings.PosShiftCenterCaption());
            navBarItemPosTerminals = CreateLeafElement(Localization2.UiStrings.PosTerminalsName(), Localization2.UiStrings.PosTerminalsCaption());
            navBarItemPrepOrders = CreateLeafElement(Localization2.UiStrings.PrepOrdersName(), Localization2.UiStrings.PrepOrdersCaption());
            navBarItemDiscountPlans = CreateLeafElement(Localization2.UiStrings.DiscountPlansName(), Localization2.UiStrings.DiscountPlansCaption());
            navBarItemInventoryOut = CreateLeafElement(Localization2.UiStrings.InventoryOutName(), Localization2.UiStrings.InventoryOutCaption());
            // Nine children, listed in the same order they were created.
            AccordionControlElement salesGroup = CreateGroupElement(Localization2.UiStrings.SalesGroupName(), Localization2.UiStrings.SalesGroupCaption(), global::App.ImageResources.buynow, new AccordionControlElement[] { navBarItemSaleOffer, navBarItemSaleInvoice, navBarItemSaleReturn, navBarItemPOS, navBarItemPosShiftCenter, navBarItemPosTerminals, navBarItemPrepOrders, navBarItemDiscountPlans, navBarItemInventoryOut });

            navBarItemOpeningInventory = CreateLeafElement(Localization2.UiStrings.OpeningInventoryName(), Localization2.UiStrings.OpeningInventoryCaption());
            navBarItemPurchaseInvoice = CreateLeafElement(Localization2.UiStrings.PurchaseInvoiceName(), Localization2.UiStrings.TaxInvoiceTitle());
            navBarItemPurchaseReturn = CreateLeafElement(Localization2.UiStrings.PurchaseReturnName(), Localization2.UiStrings.PurchaseReturnCaption());
            navBarItemPurchaseOrder = CreateLeafElement(Localization2.UiStrings.PurchaseOrderName(), Localization2.UiStrings.PurchaseOrderCaption());
            // Four children, with opening inventory listed first and the purchase order last.
            AccordionControlElement purchasesGroup = CreateGroupElement(Localization2.UiStrings.PurchasesGroupName(), Localization2.UiStrings.PurchasesGroupCaption(), global::App.ImageResources.bo_vendor, new AccordionControlElement[] { navBarItemOpeningInventory, navBarItemPurchaseInvoice, navBarItemPurchaseReturn, navBarItemPurchaseOrder });

            navBarItemVouchers = CreateLeafElement(Localization2.UiStrings.VouchersName(), Localization2.UiStrings.VouchersCaption());
            navBarItemReceiptVoucher = CreateLeafElement(Localization2.UiStrings.ReceiptVoucherName(), Localization2.UiStrings.ReceiptVoucherCaption());
            navBarItemPaymentVoucher = CreateLeafElement(Localization2.UiStrings.PaymentVoucherName(), Localization2.UiStrings.PaymentVoucherCaption());
            navBarItemExpenseEntry = CreateLeafElement(Localization2.UiStrings.ExpenseEntryName(), Localization2.UiStrings.ExpenseEntryCaption());
            navBarItemRevenueEntry = CreateLeafElement(Localization2.UiStrings.RevenueEntryName(), Localization2.UiStrings.RevenueEntryCaption());
            navBarItemMultiVoucher = CreateLeafElement(Localization2.UiStrings.MultiVoucherName(), Localization2.UiStrings.MultiVoucherCaption());
            // The vouchers group reuses VouchersCaption, the same caption text as its first child
            // navBarItemVouchers. It has six children.
            AccordionControlElement vouchersGroup = CreateGroupElement(Localization2.UiStrings.VouchersGroupName(), Localization2.UiStrings.VouchersCaption(), global::App.ImageResources.business_cash1, new AccordionControlElement[] { navBarItemVouchers, navBarItemReceiptVoucher, navBarItemPaymentVoucher, navBarItemExpenseEntry, navBarItemRevenueEntry, navBarItemMultiVoucher });

            navBarItemJournals = CreateLeafElement(Localization2.UiStrings.JournalsName(), Localization2.UiStrings.JournalsCaption());
            navBarItemPendingJournalApproval = CreateLeafElement(Localization2.UiStrings.PendingJournalApprovalName(), Localization2.UiStrings.PendingJournalApprovalCaption());
            navBarItemAddJournal = CreateLeafElement(Localization2.UiStrings.AddJournalName(), Localization2.UiStrings.AddJournalCaption());
            navBarItemTreeJournal = CreateLeafElement(Localization2.UiStrings.TreeJournalName(), Localization2.UiStrings.TreeJournalCaption());
            navBarItemOpeningBalancesJournal = CreateLeafElement(Localization2.UiStrings.OpeningBalancesJournalName(), Localization2.UiStrings.OpeningBalancesJournalCaption());
            // Five children, with pending approvals listed directly after the main journals entry.
            AccordionControlElement journalsGroup = CreateGroupElement(Localization2.UiStrings.JournalsGroupName(), Localization2.UiStrings.JournalsGroupCaption(), global::App.ImageResources.twopageview1, new AccordionControlElement[] { navBarItemJournals, navBarItemPendingJournalApproval, navBarItemAddJournal, navBarItemTreeJournal, navBarItemOpeningBalancesJournal });

            // Report entries are created in one long run and then split across the top-level
            // dashboard slot and four groups: management, account reports, financial statements
            // and operational reports. Within each group the array fixes the order; for example,
            // AccountStatement heads the account reports group although GeneralLedger was created
            // before it.
            navBarItemDashboard = CreateLeafElement(Localization2.UiStrings.DashboardName(), Localization2.UiStrings.DashboardCaption());
            navBarItemReportCenter = CreateLeafElement(Localization2.UiStrings.ReportCenterName(), Localization2.UiStrings.ReportCenterCaption());
            navBarItemKPIs = CreateLeafElement(Localization2.UiStrings.KpisName(), Localization2.UiStrings.KpisCaption());
            navBarItemGeneralLedger = CreateLeafElement(Localization2.UiStrings.GeneralLedgerName(), Localization2.UiStrings.GeneralLedgerCaption());
            navBarItemJournalBook = CreateLeafElement(Localization2.UiStrings.JournalBookName(), Localization2.UiStrings.JournalBookCaption());
            navBarItemAccountBalances = CreateLeafElement(Localization2.UiStrings.AccountBalancesName(), Localization2.UiStrings.AccountBalancesCaption());
            navBarItemCostCenterStatement = CreateLeafElement(Localization2.UiStrings.CostCenterStatementName(), Localization2.UiStrings.CostCenterStatementCaption());
            navBarItemCashStatement = CreateLeafElement(Localization2.UiStrings.CashStatementName(), Localization2.UiStrings.CashStatementCaption());
            navBarItemAccountStatement = CreateLeafElement(Localization2.UiStrings.AccountStatementName(), Localization2.UiStrings.AccountStatementCaption());
            navBarItemDailyReconciliation = CreateLeafElement(Localization2.UiStrings.DailyReconciliationName(), Localization2.UiStrings.DailyReconciliationCaption());
            navBarItemOverdueReceivables = CreateLeafElement(Localization2.UiStrings.OverdueReceivablesName(), Localization2.UiStrings.OverdueReceivablesCaption());
            navBarItemAgingDebtors = CreateLeafElement(Localization2.UiStrings.AgingDebtorsName(), Localization2.UiStrings.AgingDebtorsCaption());
            navBarItemAPAging = CreateLeafElement(Localization2.UiStrings.ApAgingName(), Localization2.UiStrings.ApAgingCaption());
            navBarItemCompanyCost = CreateLeafElement(Localization2.UiStrings.CompanyCostName(), Localization2.UiStrings.CompanyCostCaption());
            navBarItemProjectStatement = CreateLeafElement(Localization2.UiStrings.ProjectStatementName(), Localization2.UiStrings.ProjectStatementCaption());
            navBarItemProjectPosition = CreateLeafElement(Localization2.UiStrings.ProjectPositionName(), Localization2.UiStrings.ProjectPositionCaption());
            navBarItemProjectWipBalances = CreateLeafElement(Localization2.UiStrings.ProjectWipBalancesName(), Localization2.UiStrings.ProjectWipBalancesCaption());
            navBarItemTrialBalance = CreateLeafElement(Localization2.UiStrings.TrialBalanceName(), Localization2.UiStrings.TrialBalanceCaption());
            navBarItemBalanceSheet = CreateLeafElement(Localization2.UiStrings.BalanceSheetName(), Localization2.UiStrings.BalanceSheetCaption());
            navBarItemBalanceSheetInterim = CreateLeafElement(Localization2.UiStrings.BalanceSheetInterimName(), Localization2.UiStrings.BalanceSheetInterimCaption());
            navBarItemIncomeStatementComparison = CreateLeafElement(Localization2.UiStrings.IncomeStatementComparisonName(), Localization2.UiStrings.IncomeStatementComparisonCaption());
            navBarItemIncomeStatementSummary = CreateLeafElement(Localization2.UiStrings.IncomeStatementSummaryName(), Localization2.UiStrings.IncomeStatementSummaryCaption());
            navBarItemEquityChangesComparison = CreateLeafElement(Localization2.UiStrings.EquityChangesComparisonName(), Localization2.UiStrings.EquityChangesComparisonCaption());
            navBarItemCashFlowComparison = CreateLeafElement(Localization2.UiStrings.CashFlowComparisonName(), Localization2.UiStrings.CashFlowComparisonCaption());
            navBarItemCashFlowReview = CreateLeafElement(Localization2.UiStrings.CashFlowReviewName(), Localization2.UiStrings.CashFlowReviewCaption());
            navBarItemCashFlowRules = CreateLeafElement(Localization2.UiStrings.CashFlowRulesName(), Localization2.UiStrings.CashFlowRulesCaption());
            navBarItemDisclosureCatalog = CreateLeafElement(Localization2.UiStrings.DisclosureCatalogName(), Localization2.UiStrings.DisclosureCatalogCaption());
            navBarItemCashDisclosure = CreateLeafElement(Localization2.UiStrings.CashDisclosureName(), Localization2.UiStrings.CashDisclosureCaption());
            navBarItemReceivablesDisclosure = CreateLeafElement(Localization2.UiStrings.ReceivablesDisclosureName(), Localization2.UiStrings.ReceivablesDisclosureCaption());
            navBarItemInventoryDisclosure = CreateLeafElement(Localization2.UiStrings.InventoryDisclosureName(), Localization2.UiStrings.InventoryDisclosureCaption());
            navBarItemPPEDisclosure = CreateLeafElement(Localization2.UiStrings.PpeDisclosureName(), Localization2.UiStrings.PpeDisclosureCaption());
            navBarItemPayablesDisclosure = CreateLeafElement(Localization2.UiStrings.PayablesDisclosureName(), Localization2.UiStrings.PayablesDisclosureCaption());
            navBarItemProvisionsDisclosure = CreateLeafElement(Localization2.UiStrings.ProvisionsDisclosureName(), Localization2.UiStrings.ProvisionsDisclosureCaption());
            navBarItemRevenueDisclosure = CreateLeafElement(Localization2.UiStrings.RevenueDisclosureName(), Localization2.UiStrings.RevenueDisclosureCaption());
            navBarItemExpenseDisclosure = CreateLeafElement(Localization2.UiStrings.ExpenseDisclosureName(), Localization2.UiStrings.ExpenseDisclosureCaption());
            navBarItemInvoiceRegister = CreateLeafElement(Localization2.UiStrings.InvoiceRegisterName(), Localization2.UiStrings.InvoiceRegisterCaption());
            navBarItemSalesStatement = CreateLeafElement(Localization2.UiStrings.SalesStatementName(), Localization2.UiStrings.SalesStatementCaption());
            navBarItemSalesByCategory = CreateLeafElement(Localization2.UiStrings.SalesByCategoryName(), Localization2.UiStrings.SalesByCategoryCaption());
            navBarItemCashVouchers = CreateLeafElement(Localization2.UiStrings.CashVouchersName(), Localization2.UiStrings.CashVouchersCaption());
            navBarItemInvoicesByUser = CreateLeafElement(Localization2.UiStrings.InvoicesByUserName(), Localization2.UiStrings.InvoicesByUserCaption());
            navBarItemCashVsCredit = CreateLeafElement(Localization2.UiStrings.CashVsCreditName(), Localization2.UiStrings.CashVsCreditCaption());
            navBarItemRevenueExpense = CreateLeafElement(Localization2.UiStrings.RevenueExpenseName(), Localization2.UiStrings.RevenueExpenseCaption());
            navBarItemSalesByCustomer = CreateLeafElement(Localization2.UiStrings.SalesByCustomerName(), Localization2.UiStrings.SalesByCustomerCaption());
            navBarItemPurchasesBySupplier = CreateLeafElement(Localization2.UiStrings.PurchasesBySupplierName(), Localization2.UiStrings.PurchasesBySupplierCaption());
            navBarItemSalesForecast = CreateLeafElement(Localization2.UiStrings.SalesForecastName(), Localization2.UiStrings.SalesForecastCaption());
            navBarItemStockOnHand = CreateLeafElement(Localization2.UiStrings.StockOnHandName(), Localization2.UiStrings.StockOnHandCaption());
            navBarItemStockTransaction = CreateLeafElement(Localization2.UiStrings.StockTransactionName(), Localization2.UiStrings.StockTransactionCaption());
            navBarItemInventoryLedger = CreateLeafElement(Localization2.UiStrings.InventoryLedgerName(), Localization2.UiStrings.InventoryLedgerCaption());
            navBarItemInventoryInsights = CreateLeafElement(Localization2.UiStrings.InventoryInsightsName(), Localization2.UiStrings.InventoryInsightsCaption());
            navBarItemInventoryByStore = CreateLeafElement(Localization2.UiStrings.InventoryByStoreName(), Localization2.UiStrings.InventoryByStoreCaption());
            navBarItemItemExpiryBatches = CreateLeafElement(Localization2.UiStrings.ItemExpiryBatchesName(), Localization2.UiStrings.ItemExpiryBatchesCaption());
            navBarItemSystemLog = CreateLeafElement(Localization2.UiStrings.SystemLogName(), Localization2.UiStrings.SystemLogCaption());
            // The dashboard is the only leaf placed directly at the top level, so its SVG image is
            // set here, while groups get theirs through CreateGroupElement. It uses the same
            // datalabels image as the management group.
            navBarItemDashboard.ImageOptions.SvgImage = global::App.ImageResources.datalabels;
            // The management group holds three entries: the report center, KPIs and the system
            // log.
            AccordionControlElement managementGroup = CreateGroupElement(Localization2.UiStrings.ManagementGroupName(), Localization2.UiStrings.ManagementGroupCaption(), global::App.ImageResources.datalabels, new AccordionControlElement[] { navBarItemReportCenter, navBarItemKPIs, navBarItemSystemLog });
            // Fourteen children. AgingDebtors and APAging are hidden after attachment, so twelve
            // show: 14 − 2 = 12.
            AccordionControlElement accountReportsGroup = CreateGroupElement(Localization2.UiStrings.AccountReportsGroupName(), Localization2.UiStrings.AccountReportsGroupCaption(), global::App.ImageResources.financial, new AccordionControlElement[] { navBarItemAccountStatement, navBarItemAccountBalances, navBarItemGeneralLedger, navBarItemJournalBook, navBarItemCashStatement, navBarItemDailyReconciliation, navBarItemOverdueReceivables, navBarItemAgingDebtors, navBarItemAPAging, navBarItemCostCenterStatement, navBarItemProjectStatement, navBarItemProjectPosition, navBarItemProjectWipBalances, navBarItemCompanyCost });
            // Eighteen children. Eight disclosure entries are hidden after attachment while
            // DisclosureCatalog stays visible, so ten show: 18 − 8 = 10.
            AccordionControlElement financialStatementsGroup = CreateGroupElement(Localization2.UiStrings.FinancialStatementsGroupName(), Localization2.UiStrings.FinancialStatementsGroupCaption(), global::App.ImageResources.chartsplinearea, new AccordionControlElement[] { navBarItemTrialBalance, navBarItemBalanceSheet, navBarItemBalanceSheetInterim, navBarItemIncomeStatementComparison, navBarItemIncomeStatementSummary, navBarItemEquityChangesComparison, navBarItemCashFlowComparison, navBarItemCashFlowReview, navBarItemCashFlowRules, navBarItemDisclosureCatalog, navBarItemCashDisclosure, navBarItemReceivablesDisclosure, navBarItemInventoryDisclosure, navBarItemPPEDisclosure, navBarItemPayablesDisclosure, navBarItemProvisionsDisclosure, navBarItemRevenueDisclosure, navBarItemExpenseDisclosure });
            // Nineteen children, drawing entries from several earlier blocks: InstallmentProfit
            // and ReplReports from the warehouse block, and WarrantyTracking from the items block.
            // All nineteen stay visible.
            AccordionControlElement operationalReportsGroup = CreateGroupElement(Localization2.UiStrings.OperationalReportsGroupName(), Localization2.UiStrings.OperationalReportsGroupCaption(), global::App.ImageResources.gaugestylerightquartercircular, new AccordionControlElement[] { navBarItemInvoiceRegister, navBarItemInvoicesByUser, navBarItemCashVsCredit, navBarItemSalesStatement, navBarItemSalesByCustomer, navBarItemSalesByCategory, navBarItemSalesForecast, navBarItemPurchasesBySupplier, navBarItemCashVouchers, navBarItemRevenueExpense, navBarItemStockOnHand, navBarItemStockTransaction, navBarItemInventoryLedger, navBarItemInventoryByStore, navBarItemInventoryInsights, navBarItemItemExpiryBatches, navBarItemInstallmentProfit, navBarItemReplReports, navBarItemWarrantyTracking });

            navBarItemRoles = CreateLeafElement(Localization2.UiStrings.RolesName(), Localization2.UiStrings.RolesCaption());
            navBarItemRolePermissions = CreateLeafElement(Localization2.UiStrings.RolePermissionsName(), Localization2.UiStrings.RolePermissionsCaption());
            navBarItemUsers = CreateLeafElement(Localization2.UiStrings.UsersName(), Localization2.UiStrings.UsersCaption());
            navBarItemUserPermissions = CreateLeafElement(Localization2.UiStrings.UserPermissionsName(), Localization2.UiStrings.UserPermissionsCaption());
            navBarItemCentralUsers = CreateLeafElement(Localization2.UiStrings.CentralUsersName(), Localization2.UiStrings.CentralUsersCaption());
            navBarItemUserSessions = CreateLeafElement(Localization2.UiStrings.UserSessionsName(), Localization2.UiStrings.UserSessionsCaption());
            // Six children. Central users and user sessions are listed ahead of roles and users,
            // although they were created after them.
            AccordionControlElement usersGroup = CreateGroupElement(Localization2.UiStrings.UsersGroupName(), Localization2.UiStrings.UsersGroupCaption(), global::App.ImageResources.bo_mydetails, new AccordionControlElement[] { navBarItemCentralUsers, navBarItemUserSessions, navBarItemRoles, navBarItemRolePermissions, navBarItemUsers, navBarItemUserPermissions });

            navBarItemBackup = CreateLeafElement(Localization2.UiStrings.BackupName(), Localization2.UiStrings.BackupCaption());
            navBarItemRestore = CreateLeafElement(Localization2.UiStrings.RestoreName(), Localization2.UiStrings.RestoreCaption());
            navBarItemSystemHealthCheck = CreateLeafElement(Localization2.UiStrings.SystemHealthCheckName(), Localization2.UiStrings.SystemHealthCheckCaption());
            navBarItemDbMigrations = CreateLeafElement(Localization2.UiStrings.DbMigrationsName(), Localization2.UiStrings.DbMigrationsCaption());
            navBarItemInvoiceAccountingTestSuite = CreateLeafElement(Localization2.UiStrings.InvoiceAccountingTestSuiteName(), Localization2.UiStrings.InvoiceAccountingTestSuiteCaption());
            navBarItemSqlConsole = CreateLeafElement(Localization2.UiStrings.SqlConsoleName(), Localization2.UiStrings.SqlConsoleCaption());
            navBarItemInitializeDB = CreateLeafElement(Localization2.UiStrings.InitializeDbName(), Localization2.UiStrings.InitializeDbCaption());
            navBarItemCloudBackup = CreateLeafElement(Localization2.UiStrings.CloudBackupName(), Localization2.UiStrings.CloudBackupCaption());
            navBarItemDbSettings = CreateLeafElement(Localization2.UiStrings.DbSettingsName(), Localization2.UiStrings.DbSettingsCaption());
            navBarItemCreateDatabase = CreateLeafElement(Localization2.UiStrings.CreateDatabaseName(), Localization2.UiStrings.CreateDatabaseCaption());
            // Ten children. CloudBackup is hidden after attachment, so nine show.
            AccordionControlElement databaseGroup = CreateGroupElement(Localization2.UiStrings.DatabaseGroupName(), Localization2.UiStrings.DatabaseGroupCaption(), global::App.ImageResources.updatedataextract, new AccordionControlElement[] { navBarItemBackup, navBarItemRestore, navBarItemSystemHealthCheck, navBarItemDbMigrations, navBarItemInvoiceAccountingTestSuite, navBarItemSqlConsole, navBarItemInitializeDB, navBarItemCloudBackup, navBarItemDbSettings, navBarItemCreateDatabase });

            navBarItemSystemSettingsCenter = CreateLeafElement(Localization2.UiStrings.SystemSettingsCenterName(), Localization2.UiStrings.SystemSettingsCenterCaption());
            // The skin entry takes both its strings from Messages.MessageTexts. The printer entry
            // mixes a MessageTexts name with a UiStrings caption.
            navBarItemSkinSettings = CreateLeafElement(Messages.MessageTexts.SkinSettingsName(), Messages.MessageTexts.SkinSettingsCaption());
            navBarItemPrinterSettings = CreateLeafElement(Messages.MessageTexts.PrinterSettingsName(), Localization2.UiStrings.PrinterSettingsCaption());
            navBarItemRestart = CreateLeafElement(Localization2.UiStrings.RestartName(), Localization2.UiStrings.RestartCaption());
            navBarItemSwitchDatabase = CreateLeafElement(Localization2.UiStrings.SwitchDatabaseName(), Localization2.UiStrings.SwitchDatabaseCaption());
            navBarItemSetupWizard = CreateLeafElement(Localization2.UiStrings.SetupWizardName(), Localization2.UiStrings.SetupWizardCaption());
            // Four children. The setup wizard is listed second, and restart is listed last
            // although it was created before SwitchDatabase and the wizard.
            AccordionControlElement settingsGroup = CreateGroupElement(Localization2.UiStrings.SettingsGroupName(), Localization2.UiStrings.SettingsGroupCaption(), global::App.ImageResources.initialstate, new AccordionControlElement[] { navBarItemSystemSettingsCenter, navBarItemSetupWizard, navBarItemSwitchDatabase, navBarItemRestart });
            // These two entries are hidden right after creation, separately from the shared hide
            // list that runs after attachment.
            navBarItemSkinSettings.Visible = false;
            navBarItemPrinterSettings.Visible = false;

            navBarItemAiChat = CreateLeafElement(Localization2.UiStrings.AiChatName(), Localization2.UiStrings.AiChatCaption());
            navBarItemAppGuide = CreateLeafElement(Localization2.UiStrings.AppGuideName(), Localization2.UiStrings.AppGuideCaption());
            navBarItemReportsGuide = CreateLeafElement(Localization2.UiStrings.ReportsGuideName(), Localization2.UiStrings.ReportsGuideCaption());
            navBarItemSupportCenter = CreateLeafElement(Localization2.UiStrings.SupportCenterName(), Localization2.UiStrings.SupportCenterCaption());
            navBarItemShortcutsGuide = CreateLeafElement(Localization2.UiStrings.ShortcutsGuideName(), Localization2.UiStrings.ShortcutsGuideCaption());
            // Five children. ShortcutsGuide is listed before SupportCenter although it was created
            // after it.
            AccordionControlElement helpGroup = CreateGroupElement(Localization2.UiStrings.HelpGroupName(), Localization2.UiStrings.HelpGroupCaption(), global::App.ImageResources.logical, new AccordionControlElement[] { navBarItemAiChat, navBarItemAppGuide, navBarItemReportsGuide, navBarItemShortcutsGuide, navBarItemSupportCenter });

            // This array alone fixes the top-level order: the dashboard, then nineteen groups,
            // twenty elements in all. For example, financial statements come before account
            // reports here even though the account reports group was built first.
            accordionControl1.Elements.AddRange(new AccordionControlElement[] { navBarItemDashboard, setupGroup, accountsGroup, warehousesGroup, navGroupManufacturing, itemsGroup, invoicesGroup, purchasesGroup, salesGroup, vouchersGroup, journalsGroup, financialOperationsGroup, managementGroup, financialStatementsGroup, accountReportsGroup, operationalReportsGroup, usersGroup, databaseGroup, settingsGroup, helpGroup });

            // Hiding runs after AddRange, so hidden entries stay members of their groups and keep
            // their place in each group's element list. Setting Visible back to true brings an
            // entry back without rebuilding the menu.
            navBarItemInvoicePayment.Visible = false;
            navBarItemAgingDebtors.Visible = false;
            navBarItemAPAging.Visible = false;
            navBarItemCloudBackup.Visible = false;
            navBarItemScaleProfiles.Visible = false;
            // Hides the eight per-area disclosure entries. DisclosureCatalog in the same group
            // stays visible.
            navBarItemCashDisclosure.Visible = false;
            navBarItemReceivablesDisclosure.Visible = false;
            navBarItemInventoryDisclosure.Visible = false;
            navBarItemPPEDisclosure.Visible = false;
            navBarItemPayablesDisclosure.Visible = false;
            navBarItemProvisionsDisclosure.Visible = false;
            navBarItemRevenueDisclosure.Visible = false;
            navBarItemExpenseDisclosure.Visible = false;

            // Called last, once every element field has been assigned and the tree attached. It
            // passes whether the developer gate currently reports the session as unlocked, so the
            // result reflects the session state at build time; a later change in that state is not
            // picked up until the menu is rebuilt or the method is called again.
            SetDeveloperToolsVisible(MelroliaDeveloperGate.IsSessionUnlocked);
        }

        /// <summary>
        /// Follows the standard disposal pattern: disposing is true when called through Dispose()
        /// and false from the finalizer. Only the true path touches managed objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components may be null when the form has no designer components container. The check
            // avoids a NullReferenceException and skips managed cleanup on the finalizer path.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Called on both paths and after the components container is released, so the base
            // form's own cleanup always runs.
            base.Dispose(disposing);
        }

        #endregion Methods ---------------------------------------------------------------------------------------------------------------------------
    }
}
