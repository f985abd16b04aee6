/*
 * Names the string keys of global settings rows, plus one enum, InstallmentProfitDimension, at the
 * end. Every member is a compile-time constant, so nothing here runs or keeps state; the strings
 * matter only where callers hand them to settings storage. Most keys use a dotted Area.Name form,
 * three end in a dot and are only prefixes, and two are bare words equal to their own constant
 * name. Two pairs of constants hold identical text and so name the same row.
 */
namespace RalveDor.Models
{
    /// <summary>Canonical keys into the global Settings table.</summary>
    public static class DaqiqSettingKeys
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string InventoryRecipeProductionOnly = nameof(InventoryRecipeProductionOnly);
        /// <summary>
        /// Because these are public const, each value is copied into any assembly that uses it when
        /// that assembly is compiled, so a changed string here reaches other assemblies only after
        /// they are rebuilt.
        /// </summary>
        public const string PermissionsRevision = "Permissions.Revision";

        public const string VatRatePercent = "Vat.RatePercent";

        public const string VatPricesIncludeTax = "Vat.PricesIncludeTax";

        /// <summary>The two values a per-device yes/no preference is stored as.</summary>
        public const string DevicePreferenceTrue = "true";
        /// <summary>
        /// Only these exact lower-case texts are the stored forms; Boolean.ToString gives True and
        /// False with capitals, which differ from these under an ordinal comparison, while
        /// Boolean.Parse accepts either case.
        /// </summary>
        public const string DevicePreferenceFalse = "false";

        public const string CostLayerEngineEnabled = "Costing.LayerEngineEnabled";

        /// <summary>
        /// Distinct text from CostLayerEngineEnabled above, so it names its own row; both begin
        /// with Costing.LayerEngine.
        /// </summary>
        public const string CostLayerEngineDeactivatedAt = "Costing.LayerEngineDeactivatedAt";

        public const string PostingLockDate = "Posting.LockDate";

        /// <summary>
        /// This is Manufacturing.RecipeIsProductionOnly, a different string from
        /// InventoryRecipeProductionOnly above, whose value is that bare name, so a value kept
        /// under one key is not seen through the other.
        /// </summary>
        public const string ManufacturingRecipeIsProductionOnly = "Manufacturing.RecipeIsProductionOnly";
        /// <summary>
        /// Holds the same text as ManufacturingEnabled further down, so both constants address one
        /// row; changing either string alone would split them into two separate settings.
        /// </summary>
        public const string ManufacturingScreensEnabled = "Manufacturing.ScreensEnabled";
        public const string SerialsEnabled = "Serials.Enabled";

        // ===== Restaurant ========================================================================

        public const string RestaurantKitchenPrinter = "Restaurant.KitchenPrinter";
        public const string RestaurantKitchenRouting = "Restaurant.KitchenRouting";
        public const string RestaurantReceiptPrinter = "Restaurant.ReceiptPrinter";
        public const string RestaurantSendPrintMode = "Restaurant.SendPrintMode";
        /// <summary>
        /// The CustomerSplit keys add a third segment, so a starts-with match on Restaurant. also
        /// returns these three rows.
        /// </summary>
        public const string RestaurantCustomerSplitMode = "Restaurant.CustomerSplit.Mode";
        public const string RestaurantCustomerSplitGrouping = "Restaurant.CustomerSplit.Grouping";
        public const string RestaurantCustomerSplitShowPrices = "Restaurant.CustomerSplit.ShowPrices";
        public const string RestaurantFastFoodAutoOrderNoInNormalMode = "Restaurant.FastFood.AutoOrderNoInNormalMode";
        /// <summary>
        /// Though grouped with the restaurant keys, this text lies under Invoice.Print, so a
        /// Restaurant. prefix match does not find it.
        /// </summary>
        public const string ThermalAppearanceSettingsJson = "Invoice.Print.ThermalAppearanceJson";
        /// <summary>
        /// The service charge uses one enable flag, three percent rows for dine-in, takeaway and
        /// delivery, and two more flags, all beginning with Restaurant.ServiceCharge.
        /// </summary>
        public const string RestaurantServiceChargeEnabled = "Restaurant.ServiceCharge.Enabled";
        public const string RestaurantServiceChargeDineInPercent = "Restaurant.ServiceCharge.DineInPercent";
        public const string RestaurantServiceChargeTakeawayPercent = "Restaurant.ServiceCharge.TakeawayPercent";
        public const string RestaurantServiceChargeDeliveryPercent = "Restaurant.ServiceCharge.DeliveryPercent";
        public const string RestaurantServiceChargeIsTaxable = "Restaurant.ServiceCharge.IsTaxable";
        public const string RestaurantServiceChargeIsEntityRevenue = "Restaurant.ServiceCharge.IsEntityRevenue";

        /// <summary>
        /// ArchitectureBusinessType below is defined as this constant, so it always equals
        /// Business.Type and changes whenever this value does.
        /// </summary>
        public const string BusinessType = "Business.Type";
        /// <summary>The primary business type the fiscal-year policy reads: the same row as BusinessType.</summary>
        public const string ArchitectureBusinessType = BusinessType;
        /// <summary>Accounting-office activity flag; its row text was not shipped, so it is its own name.</summary>
        public const string ActivityAccountingOffice = "ActivityAccountingOffice";

        public const string ChartExtraFamilies = "Chart.ExtraFamilies";


        /// <summary>Manufacturing screens global on/off.</summary>
        public const string ManufacturingEnabled = "Manufacturing.ScreensEnabled";
    
        public const string PrintPrepOrderWithInvoice = "Invoice.PrintPrepOrderWithInvoice";

        public const string InvoicePrintHidePackagingItems = "Invoice.Print.HidePackagingItems";

        public const string InvoiceProShiftMode = "InvoicePro.ShiftMode";

        /// <summary>
        /// Unlike InvoiceProShiftMode above, this ends in a dot and is not a full key alone;
        /// appending a suffix such as 12 gives InvoicePro.ShiftUser.12, and a starts-with match on
        /// this text never returns InvoicePro.ShiftMode.
        /// </summary>
        public const string InvoiceProUserShiftOverridePrefix = "InvoicePro.ShiftUser.";

        public const string LoginHideUserList = "Login.HideUserList";

        // ===== Pricing Policy module (sale price-level targets) ==================================

        public const string PricingPercentSale1 = "Pricing.PercentSale1";
        /// <summary>
        /// Joining Pricing.PercentSale with a digit from 1 to 4 gives exactly one of these four
        /// texts; any other digit names a row not listed here.
        /// </summary>
        public const string PricingPercentSale2 = "Pricing.PercentSale2";
        public const string PricingPercentSale3 = "Pricing.PercentSale3";
        public const string PricingPercentSale4 = "Pricing.PercentSale4";

        public const string ReturnsRequireOriginLink = "Returns.RequireOriginLink";

        public const string ReturnsMaxReturnDays = "Returns.MaxReturnDays";

        // ===== Installments ======================================================================

        public const string InstallmentsEnabled = "Installments.Enabled";

        public const string InstallmentsDefaultMonths = "Installments.DefaultMonths";

        public const string InstallmentsMinInstallmentBC = "Installments.MinInstallmentBC";

        public const string InstallmentsDefaultInterestProfileID = "Installments.DefaultInterestProfileID";

        public const string InstallmentsAllowManualInterestOverride = "Installments.AllowManualInterestOverride";

        /// <summary>
        /// ReminderDaysBefore, ReminderDaysAfter, ReminderRepeatDays, ReminderAutoEnabled,
        /// ReminderDailyTime and ReminderRunOnStartup all begin with Installments.Reminder, so a
        /// starts-with on that text returns six rows.
        /// </summary>
        public const string InstallmentsReminderDaysBefore = "Installments.ReminderDaysBefore";

        public const string InstallmentsReminderDaysAfter = "Installments.ReminderDaysAfter";

        public const string InstallmentsReminderRepeatDays = "Installments.ReminderRepeatDays";

        public const string InstallmentsWhatsAppTemplate = "Installments.WhatsAppTemplate";

        public const string InstallmentsReminderAutoEnabled = "Installments.ReminderAutoEnabled";

        public const string InstallmentsReminderDailyTime = "Installments.ReminderDailyTime";

        public const string InstallmentsReminderRunOnStartup = "Installments.ReminderRunOnStartup";

        /// <summary>
        /// Placed among the installment keys, but its text lies under Sharing, so an Installments.
        /// prefix match skips it.
        /// </summary>
        public const string SharingDefaultCountryCode = "Sharing.DefaultCountryCode";

        public const string InstallmentsInterestRecognition = "Installments.InterestRecognition";

        /// <summary>
        /// Likewise under Provisions rather than Installments.
        /// </summary>
        public const string ProvisionsReceivablePrefixes = "Provisions.ReceivablePrefixes";

        // ===== Replenishment =====================================================================

        public const string ReplenishmentConsumptionWindowDays = "Replenishment.ConsumptionWindowDays";
        public const string ReplenishmentDefaultSafetyDays = "Replenishment.DefaultSafetyDays";
        public const string ReplenishmentDefaultCoverageDays = "Replenishment.DefaultCoverageDays";
        /// <summary>
        /// Sea, Air and Land each have a row beginning with Replenishment.DefaultLeadTime.
        /// </summary>
        public const string ReplenishmentDefaultLeadTimeSeaDays = "Replenishment.DefaultLeadTimeSeaDays";
        public const string ReplenishmentDefaultLeadTimeAirDays = "Replenishment.DefaultLeadTimeAirDays";
        public const string ReplenishmentDefaultLeadTimeLandDays = "Replenishment.DefaultLeadTimeLandDays";
        public const string ReplenishmentDeductReservedFromAvailable = "Replenishment.DeductReservedFromAvailable";
        public const string ReplenishmentAlertInApp = "Replenishment.AlertInApp";
        public const string ReplenishmentAlertWhatsApp = "Replenishment.AlertWhatsApp";
        public const string ReplenishmentReservationValidityDays = "Replenishment.ReservationValidityDays";
        /// <summary>
        /// Begins with the full text of ReplenishmentAlertWhatsApp, so a starts-with match on
        /// Replenishment.AlertWhatsApp returns both this row and that flag.
        /// </summary>
        public const string ReplenishmentAlertWhatsAppPhone = "Replenishment.AlertWhatsAppPhone";

        // ===== Contracts =========================================================================

        public const string ContractsEnabled = "Contracts.Enabled";
        public const string ContractsNumberPattern = "Contracts.NumberPattern";
        public const string ContractsNumberPrefix = "Contracts.NumberPrefix";
        public const string ContractsBranchCode = "Contracts.BranchCode";
        public const string ContractsSeqStart = "Contracts.SeqStart";
        public const string ContractsNumberOnApproval = "Contracts.NumberOnApproval";
        public const string ContractsNearExpiryDays = "Contracts.NearExpiryDays";
        public const string ContractsDefaultCity = "Contracts.DefaultCity";
        public const string ContractsOurRepresentative = "Contracts.OurRepresentative";
        /// <summary>
        /// Contracts.OurRepresentative is a leading part of this text, so a starts-with match on
        /// the shorter key returns both rows.
        /// </summary>
        public const string ContractsOurRepresentativeTitle = "Contracts.OurRepresentativeTitle";
        public const string ContractsDefaultRetentionPercent = "Contracts.DefaultRetentionPercent";
        public const string ContractsDefaultWarrantyMonths = "Contracts.DefaultWarrantyMonths";
        public const string ContractsRequireProjectForOverTime = "Contracts.RequireProjectForOverTime";

        // ===== Warranty ==========================================================================

        public const string WarrantyEnabled = "Warranty.Enabled";
        public const string WarrantyDefaultPolicyID = "Warranty.DefaultPolicyID";
        public const string WarrantyCertificatePattern = "Warranty.CertificatePattern";
        /// <summary>
        /// CertificatePattern is one segment, while Layout and AutoPrint nest under
        /// Warranty.Certificate.; all three begin with Warranty.Certificate, but adding the
        /// trailing dot to that match leaves CertificatePattern out.
        /// </summary>
        public const string WarrantyCertificateLayout = "Warranty.Certificate.Layout";
        public const string WarrantyCertificateAutoPrint = "Warranty.Certificate.AutoPrint";

        // ===== Invoice terms and printing ========================================================

        public const string InvoiceTermsSaleMode = "Invoice.Terms.Sale.Mode";
        /// <summary>
        /// Sale, ServiceSale and Pos each have an Invoice.Terms.&lt;kind&gt;.Mode row; only Sale
        /// also has a TemplateID row here.
        /// </summary>
        public const string InvoiceTermsServiceSaleMode = "Invoice.Terms.ServiceSale.Mode";
        public const string InvoiceTermsPosMode = "Invoice.Terms.Pos.Mode";
        public const string InvoiceTermsSaleTemplateID = "Invoice.Terms.Sale.TemplateID";
        public const string InvoiceTermsOnlyWhenWarranty = "Invoice.Terms.OnlyWhenWarranty";
        public const string ReceiptReturnPolicyText = "Invoice.Print.Receipt.ReturnPolicy.Text";
        public const string ReceiptReturnPolicyTextForeign = "Invoice.Print.Receipt.ReturnPolicy.ForeignText";
        /// <summary>
        /// Nine rows share Invoice.Print.Modern.Totals., one per total from Subtotal through
        /// Remaining.
        /// </summary>
        public const string InvoiceModernTotalsSubtotal = "Invoice.Print.Modern.Totals.Subtotal";
        public const string InvoiceModernTotalsDiscount = "Invoice.Print.Modern.Totals.Discount";
        public const string InvoiceModernTotalsExpenses = "Invoice.Print.Modern.Totals.Expenses";
        public const string InvoiceModernTotalsAdditions = "Invoice.Print.Modern.Totals.Additions";
        public const string InvoiceModernTotalsTax = "Invoice.Print.Modern.Totals.Tax";
        public const string InvoiceModernTotalsWithholding = "Invoice.Print.Modern.Totals.Withholding";
        public const string InvoiceModernTotalsGrandTotal = "Invoice.Print.Modern.Totals.GrandTotal";
        public const string InvoiceModernTotalsPaid = "Invoice.Print.Modern.Totals.Paid";
        public const string InvoiceModernTotalsRemaining = "Invoice.Print.Modern.Totals.Remaining";
        /// <summary>
        /// Each document kind from here on has a Template row and a Palette row under
        /// Invoice.Print.Modern.Kind.&lt;kind&gt;., eleven pairs in all. Every one of the eight
        /// names in DocumentTypeCodes has a pair, and Quotation, Restaurant and PurchaseOrder have
        /// pairs with no code there.
        /// </summary>
        public const string InvoiceModernSaleTemplate = "Invoice.Print.Modern.Kind.Sale.Template";
        public const string InvoiceModernSalePalette = "Invoice.Print.Modern.Kind.Sale.Palette";
        public const string InvoiceModernServiceSaleTemplate = "Invoice.Print.Modern.Kind.ServiceSale.Template";
        public const string InvoiceModernServiceSalePalette = "Invoice.Print.Modern.Kind.ServiceSale.Palette";
        public const string InvoiceModernQuotationTemplate = "Invoice.Print.Modern.Kind.Quotation.Template";
        public const string InvoiceModernQuotationPalette = "Invoice.Print.Modern.Kind.Quotation.Palette";
        public const string InvoiceModernRestaurantTemplate = "Invoice.Print.Modern.Kind.Restaurant.Template";
        public const string InvoiceModernRestaurantPalette = "Invoice.Print.Modern.Kind.Restaurant.Palette";
        public const string InvoiceModernPurchaseTemplate = "Invoice.Print.Modern.Kind.Purchase.Template";
        public const string InvoiceModernPurchasePalette = "Invoice.Print.Modern.Kind.Purchase.Palette";
        public const string InvoiceModernConsumablePurchaseTemplate = "Invoice.Print.Modern.Kind.ConsumablePurchase.Template";
        public const string InvoiceModernConsumablePurchasePalette = "Invoice.Print.Modern.Kind.ConsumablePurchase.Palette";
        public const string InvoiceModernPurchaseOrderTemplate = "Invoice.Print.Modern.Kind.PurchaseOrder.Template";
        public const string InvoiceModernPurchaseOrderPalette = "Invoice.Print.Modern.Kind.PurchaseOrder.Palette";
        public const string InvoiceModernSaleReturnTemplate = "Invoice.Print.Modern.Kind.SaleReturn.Template";
        public const string InvoiceModernSaleReturnPalette = "Invoice.Print.Modern.Kind.SaleReturn.Palette";
        public const string InvoiceModernPurchaseReturnTemplate = "Invoice.Print.Modern.Kind.PurchaseReturn.Template";
        public const string InvoiceModernPurchaseReturnPalette = "Invoice.Print.Modern.Kind.PurchaseReturn.Palette";
        public const string InvoiceModernOpeningStockTemplate = "Invoice.Print.Modern.Kind.OpeningStock.Template";
        public const string InvoiceModernOpeningStockPalette = "Invoice.Print.Modern.Kind.OpeningStock.Palette";
        public const string InvoiceModernStockIssueTemplate = "Invoice.Print.Modern.Kind.StockIssue.Template";
        public const string InvoiceModernStockIssuePalette = "Invoice.Print.Modern.Kind.StockIssue.Palette";

        // ===== Measure ===========================================================================

        public const string MeasureEnabled = "Measure.Enabled";
        public const string MeasureDefaultSellLoosePieces = "Measure.DefaultSellLoosePieces";
        /// <summary>
        /// Grouped under Measure, but its text lies under Invoice.Print, so a Measure. prefix match
        /// misses it.
        /// </summary>
        public const string InvoicePrintMeasureMode = "Invoice.Print.Measure.Mode";

        // ===== WhatsApp ==========================================================================

        public const string WhatsAppProviderMode = "WhatsApp.ProviderMode";
        public const string WhatsAppGatewayEndpointUrl = "WhatsApp.Gateway.EndpointUrl";
        public const string WhatsAppGatewayApiToken = "WhatsApp.Gateway.ApiToken";
        public const string WhatsAppGatewayFormat = "WhatsApp.Gateway.Format";
        public const string WhatsAppBulkDelayMs = "WhatsApp.Bulk.DelayMs";
        public const string WhatsAppBulkDailyCap = "WhatsApp.Bulk.DailyCap";
        public const string WhatsAppOverdueAutoEnabled = "WhatsApp.Overdue.AutoEnabled";
        public const string WhatsAppOverdueMinUnpaidDays = "WhatsApp.Overdue.MinUnpaidDays";
        public const string WhatsAppOverdueMinBalanceBC = "WhatsApp.Overdue.MinBalanceBC";
        public const string WhatsAppOverdueRepeatDays = "WhatsApp.Overdue.RepeatDays";
        public const string WhatsAppTemplateMetaLang = "WhatsApp.Template.MetaLang";
        /// <summary>
        /// This and the next value end in a dot and are only prefixes; MetaLang above is a full key
        /// that also begins with WhatsApp.Template., so a match on that shorter text returns it
        /// along with every body and meta-name row.
        /// </summary>
        public const string WhatsAppTemplateBodyPrefix = "WhatsApp.Template.Body.";
        public const string WhatsAppTemplateMetaNamePrefix = "WhatsApp.Template.MetaName.";

        // ===== Financial statements package ======================================================

        public const string FinPkgTemplateOptions = "Reports.FinPkg.Options";
        /// <summary>
        /// Cover2 and Signatories2 begin with the full text of Cover and Signatories, so a
        /// starts-with on Reports.FinPkg.Cover returns both cover rows.
        /// </summary>
        public const string FinPkgTemplateCover = "Reports.FinPkg.Cover";
        public const string FinPkgTemplateCoverOverflow = "Reports.FinPkg.Cover2";
        public const string FinPkgTemplateIntro = "Reports.FinPkg.Intro";
        public const string FinPkgTemplateSignatories = "Reports.FinPkg.Signatories";
        public const string FinPkgTemplateSignatoriesOverflow = "Reports.FinPkg.Signatories2";
        public const string FinPkgTemplateAuthMeta = "Reports.FinPkg.AuthMeta";
        /// <summary>
        /// This text lies under Reports.Official, not Reports.FinPkg.
        /// </summary>
        public const string OfficialStatementsApplySignaturesToIndividual = "Reports.Official.ApplySignaturesToIndividual";

        // ===== Company ===========================================================================

        public const string CompanyTaxNumber = "Company.TaxNumber";
        public const string CompanyCommercialRegNo = "Company.CommercialRegNo";
        public const string CompanyClientFileCode = "Company.ClientFileCode";
        public const string CompanyAuditorFirmName = "Company.AuditorFirmName";
        public const string CompanyCpaNotes = "Company.CpaNotes";
        public const string CompanyCpaManaged = "Company.CpaManaged";
        public const string CompanyContactPerson = "Company.ContactPerson";
        public const string CompanyContactPhone = "Company.ContactPhone";
        public const string CompanyEngagementType = "Company.EngagementType";
        public const string CompanyFirstYearFee = "Company.FirstYearFee";
        /// <summary>
        /// CpaOfficeDb and CpaOfficeAccountId share Company.CpaOffice, while CpaFirstFeeRegId,
        /// CpaNotes and CpaManaged begin only with Company.Cpa.
        /// </summary>
        public const string CompanyCpaOfficeDb = "Company.CpaOfficeDb";
        public const string CompanyCpaOfficeAccountId = "Company.CpaOfficeAccountId";
        public const string CompanyCpaFirstFeeRegId = "Company.CpaFirstFeeRegId";
        public const string CompanyPartnerCostCenterId = "Company.PartnerCostCenterId";
        public const string CompanyPartnerCostCenterName = "Company.PartnerCostCenterName";
    }

    /// <summary>
    /// Each member has an explicit number, so adding or reordering members leaves Invoice at 0,
    /// Customer at 1 and Item at 2, and any stored integer keeps its meaning while these stay.
    /// </summary>
    public enum InstallmentProfitDimension
    {
        Invoice = 0,
        Customer = 1,
        Item = 2,
    }
}
