/*
 * Holds the data an invoice screen uses once an item and its payments are resolved, plus the rules
 * that turn that data into choices. ResolvedInvoiceItemBehavior carries an item's flags and
 * account settings. It maps them, with the invoice type and picker mode, to one InvoiceLineKind
 * through a fixed order of checks. InvoicePaymentSplit describes one part of a payment and falls
 * back to the cash box, and to amount minus fee, when its settlement fields are unset.
 * RestInvoicePrintContext gathers the header, totals and splits for a restaurant print.
 * RestInvoiceSaleModeHelper folds sale modes into the three restaurant modes and gives their
 * Arabic, Turkish and English labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RalveDor.AppForms.Invoice;

/// <summary>
/// A flat holder of one item-unit's resolved settings. Callers must fill IsService,
/// HasItemAccountSettings and UseDirectExpenseOnPurchase consistently before asking for a line
/// kind, since the derived service flags read only these.
/// </summary>
public sealed class ResolvedInvoiceItemBehavior
{
    public const string OfficialPackagingCategoryName = "مواد التعبئة والتغليف";
    public const string PackagingNotesTag = "[تغليف]";

    public int ItemID { get; set; }
    public int ItemUnitID { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public int ItemType { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public bool TracksExpiry { get; set; }
    /// <summary>
    /// Starts at 30 until it is set.
    /// </summary>
    public int DefaultExpiryAlertDays { get; set; } = 30;
    public string CategoryName { get; set; } = string.Empty;
    public bool TracksSerial { get; set; }
    public bool SerialRequiredOnIn { get; set; }
    public bool SerialRequiredOnOut { get; set; }
    public int WarrantyMonths { get; set; }
    public int WarrantyPolicyID { get; set; }
    public bool PrescriptionRequired { get; set; }
    public bool ControlledDrug { get; set; }
    public bool HasBundle { get; set; }
    public bool HasRecipe { get; set; }
    public bool IsService { get; set; }
    public bool IsConsumablePurchase { get; set; }
    public bool IsRawMaterial { get; set; }
    public bool IsPackagingMaterial { get; set; }

    /// <summary>
    /// Returns true when the trimmed category equals OfficialPackagingCategoryName or contains any
    /// of the listed fragments. It also returns true when the trimmed unit notes contain
    /// PackagingNotesTag or the second bracket tag. Null inputs count as empty, and itemName takes
    /// no part in the result. Matching is ordinal, ignores case and works by containment, so a
    /// longer category name that includes a fragment also counts.
    /// </summary>
    public static bool CheckIsPackagingMaterial(string categoryName, string unitNotes, string itemName = null)
    {
        string catTrim = (categoryName ?? string.Empty).Trim();
        if (catTrim.Length > 0 &&
            (string.Equals(catTrim, OfficialPackagingCategoryName, StringComparison.OrdinalIgnoreCase) ||
             catTrim.IndexOf("تغليف", StringComparison.OrdinalIgnoreCase) >= 0 ||
             catTrim.IndexOf("بรรจุ", StringComparison.OrdinalIgnoreCase) >= 0 ||
             catTrim.IndexOf("paket", StringComparison.OrdinalIgnoreCase) >= 0))
            return true;

        // The notes are read only after the category test fails, so a blank or unmatched category
        // still lets a tagged unit count as packaging.
        string notesTrim = (unitNotes ?? string.Empty).Trim();
        if (notesTrim.Length > 0 &&
            (notesTrim.IndexOf(PackagingNotesTag, StringComparison.OrdinalIgnoreCase) >= 0 ||
             notesTrim.IndexOf("[غلاف]", StringComparison.OrdinalIgnoreCase) >= 0))
            return true;

        return false;
    }
    public bool HasItemAccountSettings { get; set; }
    /// <summary>
    /// Nullable: null means no explicit choice, which neither IsExplicit property below accepts.
    /// </summary>
    public bool? UseDirectExpenseOnPurchase { get; set; }
    public int DefaultRevenueAccID { get; set; }
    public int DefaultExpenseAccID { get; set; }
    public int DefaultCostCenterID { get; set; }
    public int FallbackRevenueAccID { get; set; }
    public int FallbackExpenseAccID { get; set; }
    public int RawMaterialInventoryAccID { get; set; }

    /// <summary>
    /// A service that has account settings but a null UseDirectExpenseOnPurchase is none of these
    /// three. It is not unclassified because it has settings, yet it matches neither explicit
    /// value.
    /// </summary>
    public bool IsExplicitRevenueService => IsService && HasItemAccountSettings && UseDirectExpenseOnPurchase == false;
    public bool IsExplicitConsumableService => IsService && HasItemAccountSettings && UseDirectExpenseOnPurchase == true;
    public bool IsUnclassifiedService => IsService && !HasItemAccountSettings;

    /// <summary>
    /// Uses Normal selection mode, so this overload never returns the Bundle or Recipe kinds.
    /// </summary>
    public InvoiceLineKind ResolveLineKind(int invoiceType)
    {
        return ResolveLineKind(invoiceType, InvoicePickerSelectionMode.Normal);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Bundle or Recipe needs both the
    /// matching picker mode and the item flag; otherwise the item falls through. Example: a service
    /// with UseDirectExpenseOnPurchase true gives ConsumablePurchase on a purchase, purchase return
    /// or consumable purchase invoice, but Service on any other type. A raw material that also
    /// tracks expiry gives RawMaterial, not ExpiryStock, because IsRawMaterial is tested first.
    /// </summary>
    public InvoiceLineKind ResolveLineKind(int invoiceType, InvoicePickerSelectionMode selectionMode)
    {
        if (selectionMode == InvoicePickerSelectionMode.Bundle && HasBundle)
            return InvoiceLineKind.Bundle;

        if (selectionMode == InvoicePickerSelectionMode.Recipe && HasRecipe)
            return InvoiceLineKind.Recipe;

        if (IsExplicitConsumableService &&
            (invoiceType == InvoiceTypePolicy.Purchase ||
             invoiceType == InvoiceTypePolicy.PurchaseReturn ||
             invoiceType == InvoiceTypePolicy.ConsumablePurchase))
            return InvoiceLineKind.ConsumablePurchase;

        // Reached by every service not caught above, including unclassified services and
        // consumable services on non-purchase invoice types.
        if (IsService)
            return InvoiceLineKind.Service;

        if (IsRawMaterial)
            return InvoiceLineKind.RawMaterial;
        if (TracksExpiry)
            return InvoiceLineKind.ExpiryStock;
        return InvoiceLineKind.NormalStock;
    }
}



/// <summary>
/// One part of an invoice payment; an invoice can carry several of these, as
/// RestInvoicePrintContext.PaymentSplits shows.
/// </summary>
public sealed class InvoicePaymentSplit
{
    /// <summary>Method kinds the restaurant settlement tests: a cash-box payment is "Cash" as the invoice screen writes it; the account kind was not shipped.</summary>
    public const string MethodKindCashBox = "Cash";
    public const string MethodKindAccount = "MethodKindAccount";

    public int CashBoxID { get; set; }
    public string CashBoxName { get; set; }
    public decimal Amount { get; set; }
    public string PayMethod { get; set; }
    public string Notes { get; set; }

    public int PaymentMethodID { get; set; }
    public int SettlementAccountID { get; set; }
    public string MethodKind { get; set; }
    public bool IsCashDrawer { get; set; }
    public string ReferenceNo { get; set; }
    public string TerminalNo { get; set; }
    public string ChequeNo { get; set; }
    public DateTime? ChequeDueDate { get; set; }
    public decimal FeeAmount { get; set; }
    public decimal NetSettlementAmount { get; set; }
    public string SettlementStatus { get; set; }
    public long ShiftID { get; set; }

    /// <summary>
    /// A zero or negative SettlementAccountID counts as unset, so the cash box ID is used instead;
    /// for example, SettlementAccountID 0 with CashBoxID 5 gives 5.
    /// </summary>
    public int EffectiveSettlementAccountID => SettlementAccountID > 0 ? SettlementAccountID : CashBoxID;

    /// <summary>
    /// A positive stored net wins. Otherwise the net is Amount less FeeAmount, floored at zero:
    /// Amount 100 with FeeAmount 2.5 gives 97.5, and Amount 1 with FeeAmount 3 gives 0.
    /// </summary>
    public decimal EffectiveNetSettlementAmount =>
        NetSettlementAmount > 0 ? NetSettlementAmount : Math.Max(0m, Amount - FeeAmount);

    /// <summary>
    /// Copies every property into a new instance. The copy's strings are immutable and its other
    /// members are value types, so changing one split's properties never changes the other's.
    /// </summary>
    public InvoicePaymentSplit CloneAll()
    {
        return new InvoicePaymentSplit
        {
            CashBoxID = this.CashBoxID, CashBoxName = this.CashBoxName, Amount = this.Amount,
            PayMethod = this.PayMethod, Notes = this.Notes, PaymentMethodID = this.PaymentMethodID,
            SettlementAccountID = this.SettlementAccountID, MethodKind = this.MethodKind,
            IsCashDrawer = this.IsCashDrawer, ReferenceNo = this.ReferenceNo, TerminalNo = this.TerminalNo,
            ChequeNo = this.ChequeNo, ChequeDueDate = this.ChequeDueDate, FeeAmount = this.FeeAmount,
            NetSettlementAmount = this.NetSettlementAmount, SettlementStatus = this.SettlementStatus,
            ShiftID = this.ShiftID
        };
    }
}


/// <summary>
/// Everything one restaurant print needs, gathered before printing. It computes nothing itself, so
/// the caller must set totals such as Net, Paid and Remaining so they agree with each other.
/// </summary>
public sealed class RestInvoicePrintContext
{
    public int InvoiceID { get; set; }
    public long InvoiceRef { get; set; }
    public string InvoiceCode { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string CashierName { get; set; }
    public string CompanyName { get; set; }
    public string CompanyAddress { get; set; }
    public string CompanyPhone { get; set; }
    public Image CompanyLogo { get; set; }
    public string CustomerName { get; set; }
    public string CustomerPhone { get; set; }
    public string CustomerAddress { get; set; }
    public string AccountName { get; set; }
    public string AccountPhone { get; set; }
    public string AccountAddress { get; set; }
    public string OrderCustomerName { get; set; }
    public string OrderCustomerPhone { get; set; }
    public string OrderCustomerAddress { get; set; }
    public string InvoiceCurrencyName { get; set; }
    public string InvoiceCurrencySymbol { get; set; }
    /// <summary>
    /// The title and price visibility for a category window stub, starting as empty and with prices
    /// shown.
    /// </summary>
    public string WindowStubTitle { get; set; } = string.Empty;
    public bool WindowStubShowPrices { get; set; } = true;
    public InvoiceSaleMode SaleMode { get; set; }
    public string OrderTypeNameAr { get; set; }
    public string OrderTypeNameTr { get; set; }
    public string OrderTypeNameEn { get; set; }
    public string TableNo { get; set; }
    public int? DailyOrderNo { get; set; }
    public string Notes { get; set; }
    public decimal Total { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxDocument { get; set; }
    public decimal ExpensesDocument { get; set; }
    public decimal AdditionsDocument { get; set; }
    public decimal Paid { get; set; }
    public decimal Remaining { get; set; }
    public decimal Net { get; set; }
    public decimal PreviousBalance { get; set; }
    public bool HasPreviousBalance { get; set; }
    public List<InvoicePaymentSplit> PaymentSplits { get; set; }
    public string BarcodeValue { get; set; }
    public bool IsRestaurantInternalSlip { get; set; }
    public bool IsCategoryWindowStub { get; set; }
    /// <summary>
    /// The position of this stub among the stubs printed for one invoice, used together with
    /// IsCategoryWindowStub.
    /// </summary>
    public int WindowStubIndex { get; set; }
    public int WindowStubCount { get; set; }
    public bool InvoiceIsFullyPaid { get; set; }

    public RestInvoicePrintContext()
    {
        // Starts with an empty list so callers can add splits without a null check.
        PaymentSplits = new List<InvoicePaymentSplit>();
    }
}


public static class RestInvoiceSaleModeHelper
{
    /// <summary>
    /// Folds every mode other than TakeAway and Delivery into Hall, including Quotation,
    /// PurchaseOrder and direct sale.
    /// </summary>
    public static InvoiceSaleMode NormalizeRestaurantMode(InvoiceSaleMode mode)
    {
        if (mode == InvoiceSaleMode.TakeAway || mode == InvoiceSaleMode.Delivery)
            return mode;
        return InvoiceSaleMode.Hall;
    }

    public static InvoiceSaleMode NormalizeRestaurantMode(int mode)
    {
        // Casts with no range check, so an undefined integer becomes an enum value that matches
        // neither kept mode and normalizes to Hall.
        return NormalizeRestaurantMode((InvoiceSaleMode)mode);
    }

    /// <summary>
    /// Labels cover Hall, TakeAway, Delivery, Quotation and PurchaseOrder; every other value,
    /// defined or not, falls to the direct-sale label. ToTurkish and ToEnglish below follow the
    /// same case list.
    /// </summary>
    public static string ToArabic(InvoiceSaleMode mode)
    {
        switch (mode)
        {
            case InvoiceSaleMode.Hall: return "قاعة";
            case InvoiceSaleMode.TakeAway: return "سفري";
            case InvoiceSaleMode.Delivery: return "ديليفري";
            case InvoiceSaleMode.Quotation: return "عرض سعر";
            case InvoiceSaleMode.PurchaseOrder: return "طلب شراء";
            default: return "مباشر";
        }
    }

    public static string ToTurkish(InvoiceSaleMode mode)
    {
        switch (mode)
        {
            case InvoiceSaleMode.Hall: return "Salon";
            case InvoiceSaleMode.TakeAway: return "Gel Al";
            case InvoiceSaleMode.Delivery: return "Paket Servis";
            case InvoiceSaleMode.Quotation: return "Teklif";
            case InvoiceSaleMode.PurchaseOrder: return "Sipariş";
            default: return "Doğrudan";
        }
    }

    public static string ToEnglish(InvoiceSaleMode mode)
    {
        switch (mode)
        {
            case InvoiceSaleMode.Hall: return "Dine-in";
            case InvoiceSaleMode.TakeAway: return "Takeaway";
            case InvoiceSaleMode.Delivery: return "Delivery";
            case InvoiceSaleMode.Quotation: return "Quotation";
            case InvoiceSaleMode.PurchaseOrder: return "Purchase Order";
            default: return "Direct";
        }
    }
}
