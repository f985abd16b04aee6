/*
 * Defines the catalogue of posting-rule role keys and a thin entry point for the document
 * print-settings dialog. Role keys come in two forms: static readonly strings and const strings
 * with upper-case values. Only the public consts declared directly on PostingRuleKeys are
 * gathered, by reflection, into AllRoles, and that happens lazily on first access. Incoming keys
 * are trimmed and matched ordinally in two places: when TryGetReadAlias maps a key through
 * ReadAliases, and when HasEngine checks it against RolesWithoutEngineSet.
 * FrmDocumentPrintSettings.Show forwards owner and scope to
 * MelroliaPrintChoiceDialog.AskDocumentSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// Configurable posting-rule role keys. Code resolves an account by one of these roles
    /// when deriving a journal entry, instead of hard-coding an account code.
    /// Legacy keys are read through <see cref="ReadAliases"/>.
    /// </summary>
    public static class PostingRuleKeys
    {
        /// <summary>
        /// Role names the posting-role guide describes that have no role key here. Their stored keys
        /// are not in the repo, so each is its own name; being readonly fields, not consts, they stay
        /// out of AllRoles.
        /// </summary>
        public static readonly string AdvanceReceived = nameof(AdvanceReceived);
        public static readonly string AdvanceRecognition = nameof(AdvanceRecognition);
        public static readonly string AllowanceLeaseRent = nameof(AllowanceLeaseRent);
        public static readonly string AllowanceManufacturingRoyalty = nameof(AllowanceManufacturingRoyalty);
        public static readonly string AllowanceRevenue = nameof(AllowanceRevenue);
        /// <summary>
        /// Nested static class whose consts carry a dotted value built from two nameof parts.
        /// GetRoleKeys reads fields of PostingRuleKeys itself and does not walk nested types, so
        /// these keys are not part of AllRoles.
        /// </summary>
        public static class AllowancesPersonal
        {
            /// <summary>
            /// nameof and the + of string literals both resolve at compile time, so this is a true
            /// constant whose value is "AllowancesPersonal.NetToUs". Renaming the class or the
            /// field changes the value, and with it any key that is matched against it.
            /// </summary>
            public const string NetToUs = nameof(AllowancesPersonal) + "." + nameof(NetToUs);
            public const string ToUs = nameof(AllowancesPersonal) + "." + nameof(ToUs);
        }
        public static readonly string AssetMfgRoyaltyAllowance = nameof(AssetMfgRoyaltyAllowance);
        public static readonly string BranchAffiliate = nameof(BranchAffiliate);
        public static readonly string CashCustomer = nameof(CashCustomer);
        public static readonly string CashLabor = nameof(CashLabor);
        public static readonly string CashLaborPayroll = nameof(CashLaborPayroll);
        public static readonly string CashSaleNet = nameof(CashSaleNet);
        public static readonly string CashSupplier = nameof(CashSupplier);
        public static readonly string CommercialActivityCashDiscount = nameof(CommercialActivityCashDiscount);
        public static readonly string CommercialActivityCommission = nameof(CommercialActivityCommission);
        public static readonly string CommissionRevenue = nameof(CommissionRevenue);
        public static readonly string ContractsDeferred = nameof(ContractsDeferred);
        public static readonly string ContractsUnbilled = nameof(ContractsUnbilled);
        public static readonly string CostCenterCost = nameof(CostCenterCost);
        public static readonly string CostCenterRevenue = nameof(CostCenterRevenue);
        public static readonly string CourierCost = nameof(CourierCost);
        public static readonly string CustomerReceivable = nameof(CustomerReceivable);
        public static readonly string CustomerReturnSystem = nameof(CustomerReturnSystem);
        public static readonly string DefaultPayable = nameof(DefaultPayable);
        public static readonly string DefaultReceivable = nameof(DefaultReceivable);
        public static readonly string Discount = nameof(Discount);
        public static readonly string ExpenseExemption = nameof(ExpenseExemption);
        public static readonly string FixedAssetImpairment = nameof(FixedAssetImpairment);
        public static readonly string FixedAssetPurchase = nameof(FixedAssetPurchase);
        public static readonly string FronReceivable = nameof(FronReceivable);
        public static readonly string FrontRevenue = nameof(FrontRevenue);
        public static readonly string FrynAssetTaxInput = nameof(FrynAssetTaxInput);
        public static readonly string FxLoanUnrealized = nameof(FxLoanUnrealized);
        public static readonly string InventoryPurchase = nameof(InventoryPurchase);
        /// <summary>
        /// Same pattern as AllowancesPersonal: LaborMaintenance.ToUs evaluates to
        /// "LaborMaintenance.ToUs" and, because it lives in a nested type, stays out of AllRoles.
        /// </summary>
        public static class LaborMaintenance
        {
            /// <summary>
            /// Shares the field name ToUs with AllowancesPersonal.ToUs, but the class-name prefix
            /// keeps the two values distinct ("LaborMaintenance.ToUs" versus
            /// "AllowancesPersonal.ToUs").
            /// </summary>
            public const string ToUs = nameof(LaborMaintenance) + "." + nameof(ToUs);
        }
        public static readonly string LetterOfCreditCost = nameof(LetterOfCreditCost);
        public static readonly string LetterOfCreditMargin = nameof(LetterOfCreditMargin);
        public static readonly string LetterOfCreditSupplierSettle = nameof(LetterOfCreditSupplierSettle);
        public static readonly string ManufacturingAllowances = nameof(ManufacturingAllowances);
        public static readonly string ManufacturingByProductOutput = nameof(ManufacturingByProductOutput);
        public static readonly string ManufacturingComponentInventory = nameof(ManufacturingComponentInventory);
        public static readonly string ManufacturingFinishedGoods = nameof(ManufacturingFinishedGoods);
        public static readonly string ManufacturingInKind = nameof(ManufacturingInKind);
        public static readonly string ManufacturingInKindMfg = nameof(ManufacturingInKindMfg);
        public static readonly string ManufacturingLabor = nameof(ManufacturingLabor);
        public static readonly string ManufacturingRetainedAdjust = nameof(ManufacturingRetainedAdjust);
        public static readonly string ManufacturingWasteLoss = nameof(ManufacturingWasteLoss);
        public static readonly string PartyCustomer = nameof(PartyCustomer);
        public static readonly string PartySupplier = nameof(PartySupplier);
        public static readonly string PaymentFee = nameof(PaymentFee);
        public static readonly string PersonalRefundC = nameof(PersonalRefundC);
        public static readonly string PosInventoryMovement = nameof(PosInventoryMovement);
        public static readonly string ProductCost = nameof(ProductCost);
        public static readonly string ProductPurchase = nameof(ProductPurchase);
        public static readonly string ProductRevenue = nameof(ProductRevenue);
        public static readonly string ProgressBilling = nameof(ProgressBilling);
        public static readonly string ProgressExecution = nameof(ProgressExecution);
        public static readonly string ProgressExecutionRevenue = nameof(ProgressExecutionRevenue);
        public static readonly string PurchasesToReceipt = nameof(PurchasesToReceipt);
        public static readonly string ReceiptFee = nameof(ReceiptFee);
        public static readonly string ReceiptFeeCost = nameof(ReceiptFeeCost);
        public static readonly string ReceiptFinanceFee = nameof(ReceiptFinanceFee);
        public static readonly string ReceiptInspectionRejected = nameof(ReceiptInspectionRejected);
        public static readonly string RetainedEarnings = nameof(RetainedEarnings);
        public static readonly string SalesAllowance = nameof(SalesAllowance);
        public static readonly string SalesDeliveryRevenue = nameof(SalesDeliveryRevenue);
        public static readonly string SalesExport = nameof(SalesExport);
        public static readonly string SalesTax = nameof(SalesTax);
        public static readonly string ServiceCost = nameof(ServiceCost);
        public static readonly string ServiceCost2 = nameof(ServiceCost2);
        public static readonly string ServiceEquipmentPurchase = nameof(ServiceEquipmentPurchase);
        public static readonly string ServiceMaintenanceCost = nameof(ServiceMaintenanceCost);
        public static readonly string ServiceRevenue = nameof(ServiceRevenue);
        public static readonly string ServiceRevenueUnearned = nameof(ServiceRevenueUnearned);
        /// <summary>
        /// ServiceRevenue and ServicesRevenue are separate fields with the values "ServiceRevenue"
        /// and "ServicesRevenue"; an ordinal comparison never treats them as the same key.
        /// </summary>
        public static readonly string ServicesRevenue = nameof(ServicesRevenue);
        public static readonly string ShippingHandlingCost = nameof(ShippingHandlingCost);
        public static readonly string ShippingHandlingExpense = nameof(ShippingHandlingExpense);
        public static readonly string ShippingRevenue = nameof(ShippingRevenue);
        public static readonly string ShortageSurplus = nameof(ShortageSurplus);
        public static readonly string StockIn = nameof(StockIn);
        public static readonly string StockOut = nameof(StockOut);
        public static readonly string SupplierPayableOurs = nameof(SupplierPayableOurs);
        public static readonly string TransferCost = nameof(TransferCost);
        public static readonly string TransferLabor = nameof(TransferLabor);
        public static readonly string TransferRevenue = nameof(TransferRevenue);
        public static readonly string WarrantyRevenue = nameof(WarrantyRevenue);
        public static readonly string WarrantyServiceCost = nameof(WarrantyServiceCost);
        public static readonly string WithholdingTaxApplied = nameof(WithholdingTaxApplied);
        public static readonly string WithholdingTaxAssigned = nameof(WithholdingTaxAssigned);
        public static readonly string WithholdingTaxReceivable = nameof(WithholdingTaxReceivable);
        public static readonly string WorkProgressNumbers = nameof(WorkProgressNumbers);

        /// <summary>
        /// From here on every role is a const string. GetRoleKeys selects literal string fields, so
        /// each const declared directly in this class lands in AllRoles automatically. Turning one
        /// into static readonly, moving it into a nested class, or making it non-public would drop
        /// it from that list. Values are compared ordinally and case-sensitively by the lookups in
        /// this class.
        /// </summary>
        public const string InvoiceInventoryGoods = "INV_INVENTORY_GOODS";
        public const string InvoiceInventoryRawMaterial = "INV_INVENTORY_RAW_MATERIAL";
        public const string InvoiceCogs = "INV_COGS";
        public const string InvoiceSalesRevenue = "INV_SALES_REVENUE";
        public const string InvoiceServiceRevenue = "INV_SERVICE_REVENUE";
        public const string InvoiceSalesReturn = "INV_SALES_RETURN";
        public const string InvoiceAllowedDiscount = "INV_ALLOWED_DISCOUNT";
        public const string InvoiceEarnedPurchaseDiscount = "INV_EARNED_PURCHASE_DISCOUNT";
        public const string InvoiceProjectExpense = "INV_PROJECT_EXPENSE";
        public const string InvoiceProjectUnderExecution = "INV_PROJECT_UNDER_EXECUTION";
        public const string InvoiceOpeningEquity = "INV_OPENING_EQUITY";
        public const string InvoiceCapitalizedPurchaseExpense = "INV_CAPITALIZED_PURCHASE_EXPENSE";
        public const string InvoiceFallbackRevenue = "INV_FALLBACK_REVENUE";
        public const string InvoiceFallbackExpense = "INV_FALLBACK_EXPENSE";
        public const string InvoiceGiftExpense = "INV_GIFT_EXPENSE";
        /// <summary>
        /// Its value starts with PRJ_ although it sits among the INV_ keys; AllRoles ignores layout
        /// and grouping, so where a const is placed here has no effect on behavior.
        /// </summary>
        public const string ProjectRecognizedCost = "PRJ_RECOGNIZED_COST";

        // Taxes
        public const string InvoiceSalesTaxPayable = "INV_SALES_TAX_PAYABLE";
        /// <summary>
        /// Each tax key has its own value; names that differ only in a word, such as
        /// INV_SALES_TAX_PAYABLE and INV_WITHHELD_SALES_TAX_RECEIVABLE, are separate roles under
        /// ordinal comparison.
        /// </summary>
        public const string InvoicePurchaseTaxReceivable = "INV_PURCHASE_TAX_RECEIVABLE";
        public const string InvoiceWithheldSalesTaxReceivable = "INV_WITHHELD_SALES_TAX_RECEIVABLE";
        public const string InvoiceWithheldPurchaseTaxPayable = "INV_WITHHELD_PURCHASE_TAX_PAYABLE";

        /// <summary>
        /// These are the only two keys with the SANAD_ value prefix, and each value spells out its
        /// field name word for word.
        /// </summary>
        public const string SanadAllowedCollectionDiscount = "SANAD_ALLOWED_COLLECTION_DISCOUNT";
        public const string SanadEarnedPaymentDiscount = "SANAD_EARNED_PAYMENT_DISCOUNT";

        // POS
        public const string PosShiftShortageExpense = "POS_SHIFT_SHORTAGE_EXPENSE";
        public const string PosShiftOverageIncome = "POS_SHIFT_OVERAGE_INCOME";
        public const string RestaurantServiceChargeRev = "RESTAURANT_SERVICE_CHARGE_REV";

        /// <summary>
        /// Card clearing and card commission have no shared value prefix (POS_ versus BANK_), so a
        /// search by one prefix will not find both.
        /// </summary>
        public const string PosCardClearing = "POS_CARD_CLEARING";
        public const string BankCardCommissionExp = "BANK_CARD_COMMISSION_EXP";

        /// <summary>
        /// The names say StoreTransfer but the values use STR_, a prefix the store-adjustment keys
        /// further down share; search by value rather than by name to find every STR_ role.
        /// </summary>
        public const string StoreTransferInventory = "STR_INVENTORY";
        public const string StoreTransferWriteOffExpense = "STR_WRITEOFF_EXPENSE";
        public const string StoreTransferAdjustmentGain = "STR_ADJUSTMENT_GAIN";

        /// <summary>
        /// Realized and unrealized gain and loss are four distinct keys. The readonly
        /// FxLoanUnrealized above is a different field, whose value is its own name, and is not one
        /// of these.
        /// </summary>
        public const string FxRealizedGain = "FX_REALIZED_GAIN";
        public const string FxRealizedLoss = "FX_REALIZED_LOSS";
        public const string FxUnrealizedGain = "FX_UNREALIZED_GAIN";
        public const string FxUnrealizedLoss = "FX_UNREALIZED_LOSS";

        /// <summary>
        /// Field names and values diverge here: ProvisionDoubtfulExpense holds
        /// "PROV_AR_ECL_EXPENSE" and ProvisionNrvExpense holds "PROV_INV_NRV_EXPENSE", so a text
        /// search for Doubtful or Nrv in values finds nothing. The matching release and reversal
        /// keys are declared further down with the same value prefixes.
        /// </summary>
        public const string ProvisionDoubtfulExpense = "PROV_AR_ECL_EXPENSE";
        public const string ProvisionDoubtfulProvision = "PROV_AR_ECL_PROVISION";
        public const string ProvisionNrvExpense = "PROV_INV_NRV_EXPENSE";
        public const string ProvisionNrvProvision = "PROV_INV_NRV_PROVISION";

        /// <summary>
        /// The three deferred-tax keys share the DTAX_ value prefix rather than the DeferredTax
        /// wording of their names.
        /// </summary>
        public const string DeferredTaxAsset = "DTAX_ASSET";
        public const string DeferredTaxLiability = "DTAX_LIABILITY";
        public const string DeferredTaxExpense = "DTAX_EXPENSE";

        /// <summary>
        /// The CLS_ value prefix marks closing keys; ClosingCurrentActivity and
        /// ClosingDividendsPayable further down use it too.
        /// </summary>
        public const string ClosingRetainedEarnings = "CLS_RETAINED_EARNINGS";
        public const string ClosingTaxExpense = "CLS_TAX_EXPENSE";
        public const string ClosingTaxLiability = "CLS_TAX_LIABILITY";
        public const string ClosingLegalReserve = "CLS_LEGAL_RESERVE";
        public const string ClosingAccumulatedDeficit = "CLS_ACCUMULATED_DEFICIT";

        /// <summary>
        /// Keys ending in _PARENT use the QUICK_ prefix. More of them, including
        /// QuickEmployeePayableParent, the foreign-currency cash parents and QuickProjectWipParent,
        /// are declared further down.
        /// </summary>
        public const string PosCashCustomer = "POS_CASH_CUSTOMER";
        public const string QuickCustomerParent = "QUICK_CUSTOMER_PARENT";
        public const string QuickSupplierParent = "QUICK_SUPPLIER_PARENT";
        public const string QuickEmployeeSalaryParent = "QUICK_EMPLOYEE_SALARY_PARENT";
        public const string QuickEmployeeAdvanceParent = "QUICK_EMPLOYEE_ADVANCE_PARENT";
        public const string QuickCashBoxParent = "QUICK_CASHBOX_PARENT";
        public const string QuickBankCashParent = "QUICK_BANK_CASH_PARENT";
        public const string QuickPaymentCardParent = "QUICK_PAYMENT_CARD_PARENT";

        /// <summary>
        /// This is the base disposal pair. The right-of-use, intangible and investment-property
        /// variants below append a suffix to these values, for example "ASSET_DISPOSAL_GAIN_ROU";
        /// they are separate roles, not aliases of these.
        /// </summary>
        public const string AssetDisposalGain = "ASSET_DISPOSAL_GAIN";
        public const string AssetDisposalLoss = "ASSET_DISPOSAL_LOSS";

        public const string CostPolicyChangeEffect = "COST_POLICY_CHANGE_EFFECT";

        public const string InstallmentInterestIncome = "INSTALLMENT_INTEREST_INCOME";
        public const string InstallmentInterestDeferred = "INSTALLMENT_INTEREST_DEFERRED";

        /// <summary>
        /// These keys extend earlier values by a suffix, as "INV_COGS_GOODS" extends "INV_COGS".
        /// Nothing in this class falls back from a suffixed key to its base, and each value must
        /// stay unique or Distinct in GetRoleKeys would merge two fields into one AllRoles entry.
        /// </summary>
        public const string InvoiceInventoryFinished = "INV_INVENTORY_FINISHED";
        public const string InvoiceCogsGoods = "INV_COGS_GOODS";
        public const string InvoiceSalesRevenueGoods = "INV_SALES_REVENUE_GOODS";
        public const string PosCashSupplier = "POS_CASH_SUPPLIER";
        public const string InvoiceCogsFinished = "INV_COGS_FINISHED";
        public const string InvoiceCogsConstruction = "INV_COGS_CONSTRUCTION";
        public const string InvoiceSalesRevenueFinished = "INV_SALES_REVENUE_FINISHED";
        public const string InvoiceSalesReturnFinished = "INV_SALES_RETURN_FINISHED";
        public const string InvoiceServiceRevenueWorkshop = "INV_SERVICE_REVENUE_WORKSHOP";
        public const string InvoiceRestaurantRevenue = "INV_RESTAURANT_REVENUE";
        public const string InvoiceDeliveryRevenue = "INV_DELIVERY_REVENUE";
        public const string InvoiceAddonRevenue = "INV_ADDON_REVENUE";
        public const string InvoiceGiftTransferExpense = "INV_GIFT_TRANSFER_EXPENSE";
        public const string InvoiceGiftRevenue = "INV_GIFT_REVENUE";
        public const string PurchaseReturnUnrecoveredCost = "PUR_RETURN_UNRECOVERED_COST";

        /// <summary>
        /// OpeningBalanceOffset has no prefix shared with InvoiceOpeningEquity
        /// ("INV_OPENING_EQUITY"); the two are unrelated keys as far as this class is concerned.
        /// </summary>
        public const string OpeningBalanceOffset = "OPENING_BALANCE_OFFSET";
        public const string ClosingCurrentActivity = "CLS_CURRENT_ACTIVITY";
        public const string ClosingDividendsPayable = "CLS_DIVIDENDS_PAYABLE";

        // Manufacturing
        public const string ProductionTransferToStores = "PRD_TRANSFER_TO_STORES";
        public const string ProductionMaterialsUsed = "PRD_MATERIALS_USED";
        public const string ProductionAbsorptionVariance = "PRD_ABSORPTION_VARIANCE";
        public const string ProductionAbnormalScrapLoss = "PRD_ABNORMAL_SCRAP_LOSS";
        /// <summary>
        /// DirectLaborExpense lacks the Production word in its name, yet its value
        /// "PRD_DIRECT_LABOR_EXPENSE" belongs to the PRD_ group above.
        /// </summary>
        public const string DirectLaborExpense = "PRD_DIRECT_LABOR_EXPENSE";

        public const string SelfBuiltAssetCredit = "SELF_BUILT_ASSET_CREDIT";

        public const string SparePartsCredit = "SPARE_PARTS_CREDIT";
        public const string PackagingCredit = "PACKAGING_CREDIT";

        // Store adjustments
        public const string StoreShortageNormal = "STR_SHORTAGE_NORMAL";
        public const string StoreShortageAbnormal = "STR_SHORTAGE_ABNORMAL";
        public const string StoreDiffChargeExpense = "STR_DIFF_CHARGE_EXPENSE";
        public const string StoreDiffChargeIncome = "STR_DIFF_CHARGE_INCOME";
        public const string StoreScrapInventory = "STR_SCRAP_INVENTORY";
        public const string StoreScrapRevenue = "STR_SCRAP_REVENUE";

        /// <summary>
        /// Counterparts of the provision keys declared earlier: "PROV_AR_ECL_RELEASE" shares its
        /// prefix with ProvisionDoubtfulExpense and "PROV_INV_NRV_REVERSAL" with
        /// ProvisionNrvExpense.
        /// </summary>
        public const string ProvisionDoubtfulRelease = "PROV_AR_ECL_RELEASE";
        public const string ProvisionNrvReversal = "PROV_INV_NRV_REVERSAL";

        /// <summary>
        /// The AR_ prefix is used only by this write-off and recovery pair.
        /// </summary>
        public const string ReceivableWriteOffExpense = "AR_WRITEOFF_EXPENSE";
        public const string ReceivableRecoveryIncome = "AR_RECOVERY_INCOME";

        /// <summary>
        /// The three TAX_ keys sit apart from the CLS_TAX_ closing keys; they are separate roles
        /// with separate values.
        /// </summary>
        public const string TaxPriorYearRelease = "TAX_PRIOR_YEAR_RELEASE";
        public const string TaxPriorYearExpense = "TAX_PRIOR_YEAR_EXPENSE";
        public const string TaxLossOffset = "TAX_LOSS_OFFSET";

        public const string PriorPeriodErrorCorrection = "PRIOR_PERIOD_ERROR_CORRECTION";

        public const string QuickEmployeePayableParent = "QUICK_EMPLOYEE_PAYABLE_PARENT";
        /// <summary>
        /// The foreign-currency parents shorten to FC in the value:
        /// QuickCashBoxForeignCurrencyParent holds "QUICK_CASHBOX_FC_PARENT", and the bank variant
        /// holds "QUICK_BANK_CASH_FC_PARENT".
        /// </summary>
        public const string QuickCashBoxForeignCurrencyParent = "QUICK_CASHBOX_FC_PARENT";
        public const string QuickBankCashForeignCurrencyParent = "QUICK_BANK_CASH_FC_PARENT";
        public const string QuickProjectWipParent = "QUICK_PROJECT_WIP_PARENT";

        // Construction projects
        public const string ProjectBilling = "PRJ_BILLING";
        public const string ProjectLossExpense = "PRJ_LOSS_EXPENSE";
        public const string ProjectLossProvision = "PRJ_LOSS_PROVISION";
        public const string ProjectLossRelease = "PRJ_LOSS_RELEASE";
        public const string ProjectMaintenanceExpense = "PRJ_MAINT_EXPENSE";
        public const string ProjectMaintenanceProvision = "PRJ_MAINT_PROVISION";
        public const string ProjectMaintenanceRelease = "PRJ_MAINT_RELEASE";
        public const string ProjectContractAsset = "PRJ_CONTRACT_ASSET";
        public const string ProjectAdvancesReceived = "PRJ_ADVANCES_RECEIVED";
        public const string ProjectRetention = "PRJ_RETENTION";
        public const string ProjectPenalties = "PRJ_PENALTIES";
        public const string ProjectRetentionReceivable = "PRJ_RETENTION_RECEIVABLE";
        public const string ProjectSubcontractAdvance = "PRJ_SUBCONTRACT_ADVANCE";
        /// <summary>
        /// Short values: SubcontractorWithholdingTax holds "SUB_WHT" and SubcontractorPenalty holds
        /// "SUB_PENALTY", unlike the PRJ_ keys beside them.
        /// </summary>
        public const string SubcontractorWithholdingTax = "SUB_WHT";
        public const string SubcontractorPenalty = "SUB_PENALTY";

        // Product warranty
        public const string WarrantyExpense = "WARRANTY_EXPENSE";
        public const string WarrantyProvision = "WARRANTY_PROVISION";
        public const string WarrantyRelease = "WARRANTY_RELEASE";
        public const string ServiceDeferredRevenue = "SERVICE_DEFERRED_REVENUE";

        // Asset impairment and retirement
        public const string AssetImpairmentLoss = "ASSET_IMPAIRMENT_LOSS";
        public const string AssetImpairmentProvision = "ASSET_IMPAIRMENT_PROVISION";
        public const string AssetImpairmentReversal = "ASSET_IMPAIRMENT_REVERSAL";
        public const string RightOfUseImpairmentLoss = "ROU_IMPAIRMENT_LOSS";
        public const string RightOfUseImpairmentProvision = "ROU_IMPAIRMENT_PROVISION";
        public const string RightOfUseImpairmentReversal = "ROU_IMPAIRMENT_REVERSAL";
        public const string IntangibleImpairmentLoss = "INTANGIBLE_IMPAIRMENT_LOSS";
        public const string AssetDisposalGainRightOfUse = "ASSET_DISPOSAL_GAIN_ROU";
        public const string AssetDisposalLossRightOfUse = "ASSET_DISPOSAL_LOSS_ROU";
        public const string AssetDisposalGainIntangible = "ASSET_DISPOSAL_GAIN_INTANG";
        public const string AssetDisposalLossIntangible = "ASSET_DISPOSAL_LOSS_INTANG";
        public const string AssetDisposalGainInvestmentProperty = "ASSET_DISPOSAL_GAIN_INVPROP";
        public const string AssetDisposalLossInvestmentProperty = "ASSET_DISPOSAL_LOSS_INVPROP";
        /// <summary>
        /// AssetHeldForSaleDisposalLoss uses ASSET_HFS_, while the held-for-sale impairment keys
        /// use plain HFS_, so the two do not share a prefix.
        /// </summary>
        public const string AssetHeldForSaleDisposalLoss = "ASSET_HFS_DISPOSAL_LOSS";
        public const string InvestmentPropertyImpairmentLoss = "INVPROP_IMPAIRMENT_LOSS";
        public const string InvestmentPropertyImpairmentProvision = "INVPROP_IMPAIRMENT_PROVISION";
        public const string InvestmentPropertyImpairmentReversal = "INVPROP_IMPAIRMENT_REVERSAL";
        public const string BiologicalImpairmentLoss = "BIO_IMPAIRMENT_LOSS";
        public const string BiologicalImpairmentProvision = "BIO_IMPAIRMENT_PROVISION";
        public const string BiologicalImpairmentReversal = "BIO_IMPAIRMENT_REVERSAL";
        public const string IntangibleImpairmentProvision = "INTANGIBLE_IMPAIRMENT_PROVISION";
        public const string IntangibleImpairmentReversal = "INTANGIBLE_IMPAIRMENT_REVERSAL";
        public const string HeldForSaleImpairmentLoss = "HFS_IMPAIRMENT_LOSS";
        public const string HeldForSaleImpairmentProvision = "HFS_IMPAIRMENT_PROVISION";
        public const string HeldForSaleImpairmentReversal = "HFS_IMPAIRMENT_REVERSAL";

        // Leases and loans
        public const string LeaseInterestExpense = "LEASE_INTEREST_EXPENSE";
        public const string LeaseLiabilityLongTerm = "LEASE_LIABILITY_LT";
        public const string LeaseLiabilityShortTerm = "LEASE_LIABILITY_ST";
        public const string LeaseRouDepExpense = "LEASE_ROU_DEP_EXPENSE";
        public const string LoanAccruedInterest = "LOAN_ACCRUED_INTEREST";
        public const string CapitalisedBorrowingCostCredit = "CAPITALISED_BORROWING_COST_CREDIT";

        // Employee benefits
        public const string EmployeeLeaveExpense = "EMP_LEAVE_EXPENSE";
        public const string EmployeeBenefitProvision = "EMP_BENEFIT_PROVISION";
        public const string EmployeeDefinedContributionExpense = "EMP_DC_EXPENSE";
        public const string EmployeeProfitShareExpense = "EMP_PROFIT_SHARE_EXPENSE";
        public const string EmployeeShortTermPayable = "EMP_SHORT_TERM_PAYABLE";
        public const string EmployeeEndOfServiceLiability = "EMP_END_OF_SERVICE_LIABILITY";
        public const string EmployeeSalariesExpense = "EMP_SALARIES_EXPENSE";
        public const string EmployeeAccruedSalariesPayable = "EMP_ACCRUED_SALARIES_PAYABLE";
        public const string EmployeeSocialSecurityPayable = "EMP_SOCIAL_SECURITY_PAYABLE";
        public const string EmployeeWithholdingPayable = "EMP_WITHHOLDING_PAYABLE";
        public const string EmployeeAdvancesReceivable = "EMP_ADVANCES_RECEIVABLE";

        /// <summary>
        /// Branch and head-office keys form a receivable and payable pair. The readonly
        /// BranchAffiliate is a separate key whose value is its own name.
        /// </summary>
        public const string BranchHeadOfficeReceivable = "BRANCH_HO_RECEIVABLE";
        public const string BranchHeadOfficePayable = "BRANCH_HO_PAYABLE";

        public const string ImprestParent = "IMPREST_PARENT";

        /// <summary>
        /// Cheque and bank-clearing keys share no prefix, so they are found only by their exact
        /// values.
        /// </summary>
        public const string ChequeInCollection = "CHEQUE_IN_COLLECTION";
        public const string ChequeBounced = "CHEQUE_BOUNCED";
        public const string BankClearing = "BANK_CLEARING";

        /// <summary>
        /// The LC_ values sit beside the readonly LetterOfCredit fields above; those fields are
        /// separate keys and are not in AllRoles.
        /// </summary>
        public const string LetterOfCreditGoods = "LC_GOODS";
        public const string LetterOfCreditAssets = "LC_ASSETS";

        /// <summary>
        /// Every read returns the same cached array behind an IReadOnlyList. The first access runs
        /// GetRoleKeys through the Lazy, and later reads reuse that array.
        /// </summary>
        public static IReadOnlyList<string> AllRoles
        {
            get { return AllRoleKeys.Value; }
        }

        /// <summary>
        /// Returns false, with legacyRuleKey null, for null, empty or whitespace input. Otherwise
        /// the key is trimmed and looked up ordinally, so " X " finds the entry for "X" but "x"
        /// does not; on a miss TryGetValue also leaves legacyRuleKey null. Several keys in
        /// ReadAliases share one value, but each key yields exactly one.
        /// </summary>
        public static bool TryGetReadAlias(string ruleKey, out string legacyRuleKey)
        {
            legacyRuleKey = null;
            return !string.IsNullOrWhiteSpace(ruleKey) && ReadAliases.TryGetValue(ruleKey.Trim(), out legacyRuleKey);
        }

        /// <summary>
        /// Exposes the private set itself, not a copy, typed as IReadOnlyCollection. Nothing in
        /// this class changes it after type initialization.
        /// </summary>
        public static IReadOnlyCollection<string> RolesWithoutEngine
        {
            get { return RolesWithoutEngineSet; }
        }

        /// <summary>
        /// Answers true unless the trimmed key is in RolesWithoutEngineSet. Null, empty and
        /// whitespace keys return true, so a missing key is never reported as lacking an engine.
        /// Matching is ordinal, so a key that differs only in case from a set member also returns
        /// true.
        /// </summary>
        public static bool HasEngine(string ruleKey)
        {
            return string.IsNullOrWhiteSpace(ruleKey) || !RolesWithoutEngineSet.Contains(ruleKey.Trim());
        }

        /// <summary>
        /// Uses a thread-safe Lazy, so GetRoleKeys runs at most once even when several threads read
        /// AllRoles together, and all callers share its array.
        /// </summary>
        private static readonly Lazy<string[]> AllRoleKeys = new Lazy<string[]>(GetRoleKeys, true);

        /// <summary>
        /// Each entry pairs the result of one UiStrings accessor as key with another as value,
        /// built once during type initialization and compared ordinally. The mapping is
        /// many-to-one: UiStrings.huK(), for example, is the value for three keys. A repeated key
        /// would make the initializer's Add throw and fail type initialization. Some strings appear
        /// here and in RolesWithoutEngineSet as well, such as UiStrings.HXy().
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ReadAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { UiStrings.bgi(), UiStrings.Dhd() },
            { UiStrings.bag(), UiStrings.hZi() },
            { UiStrings.CPl(), UiStrings.CPM() },
            { UiStrings.CPm(), UiStrings.CPN() },
            { UiStrings.CPn(), UiStrings.CPO() },
            { UiStrings.epv(), UiStrings.Hjq() },
            { UiStrings.BBk(), UiStrings.huK() },
            { UiStrings.Hjf(), UiStrings.HXy() },
            { UiStrings.BBl(), UiStrings.BBn() },
            { UiStrings.BBm(), UiStrings.huK() },
            { UiStrings.htf(), UiStrings.huK() },
            { UiStrings.HKv(), UiStrings.HXy() },
            { UiStrings.HjD(), UiStrings.Hjc() },
            { UiStrings.crW(), UiStrings.Hjl() },
            { UiStrings.HjI(), UiStrings.Hjl() },
            { UiStrings.Hjg(), UiStrings.Hjl() },
            { UiStrings.htg(), UiStrings.HXy() },
            { UiStrings.Hjh(), UiStrings.Hjl() },
            { UiStrings.cpM(), UiStrings.HJU() },
            { UiStrings.Hje(), UiStrings.Hjn() },
            { UiStrings.bKF(), UiStrings.hVi() },
            { UiStrings.bKf(), UiStrings.hVi() },
            { UiStrings.CMm(), UiStrings.hVi() },
            { UiStrings.CMN(), UiStrings.bKG() },
            { UiStrings.CnW(), UiStrings.CNG() }
        };

        /// <summary>
        /// Holds the roles for which HasEngine answers false, built once from UiStrings accessors
        /// with ordinal comparison. A duplicate entry here would just be ignored by HashSet.Add
        /// rather than throw.
        /// </summary>
        private static readonly HashSet<string> RolesWithoutEngineSet = new HashSet<string>(StringComparer.Ordinal)
        {
            UiStrings.HXy(), UiStrings.hZi(), UiStrings.hud(), UiStrings.hVi(), UiStrings.crW(), UiStrings.htg(),
            UiStrings.hwo(), UiStrings.hws(), UiStrings.hVP(), UiStrings.htl(), UiStrings.hWk(), UiStrings.hWe(),
            UiStrings.hWg(), UiStrings.hWi(), UiStrings.hYf(), UiStrings.hvq(), UiStrings.hyB(), UiStrings.hyF(),
            UiStrings.hZt(), UiStrings.hZx(), UiStrings.hZZ()
        };

        /// <summary>
        /// Collects the public static const strings declared on PostingRuleKeys. IsLiteral keeps
        /// only consts, which already leaves out readonly fields such as ReadAliases, and the
        /// FieldType test drops non-string consts. Consts inside nested classes are not returned,
        /// because GetFields on this type does not search nested types.
        /// </summary>
        private static string[] GetRoleKeys()
        {
            // GetRawConstantValue reads each compiled constant without an instance. Distinct with
            // ordinal comparison collapses consts that share a value into one entry, keeping the
            // first in reflection order. No sort is applied, so the array's order is whatever
            // GetFields returns.
            return typeof(PostingRuleKeys)
                .GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue())
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// A static class, not a Form. Show only opens the dialog through
    /// MelroliaPrintChoiceDialog.AskDocumentSettings and returns its result unchanged, so any
    /// handling of the returned settings belongs to the caller.
    /// </summary>
    public static class FrmDocumentPrintSettings
    {
        /// <summary>
        /// No argument checks are made here, so a null owner or any scope value reaches
        /// AskDocumentSettings exactly as given.
        /// </summary>
        public static MelroliaDocumentPrintSettingsModel Show(IWin32Window owner, MelroliaPrintScope scope)
        {
            return MelroliaPrintChoiceDialog.AskDocumentSettings(owner, scope);
        }
    }
}
