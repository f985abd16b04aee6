/*
 * Holds one user's effective permissions as a flat set of boolean flags plus four numeric limits:
 * maximum line discount, invoice discount and price-change percentages, and how many days back a
 * document may be dated. Every positional parameter has a default of false or zero, so a caller
 * states only the grants it wants. The two static properties give the two extremes, and
 * role-specific sets can be built from them with `with` expressions. Because it is a record, two
 * instances with the same values compare equal.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Effective permissions for the signed-in user. The mobile client wants a single object
/// with flat booleans for clarity at callsites.
/// </summary>
public sealed record EffectivePermissionsDto(
    bool CanViewDashboard              = false,
    bool CanViewAccounts               = false,
    bool CanPrintStatement             = false,
    bool CanViewInventory              = false,
    bool CanViewCostPrice              = false,
    bool CanCountStock                 = false,
    bool CanApproveStockCount          = false,
    bool CanCreateSalesInvoice         = false,
    bool CanSellCash                   = false,
    bool CanSellCredit                 = false,
    bool CanChangePrice                = false,
    bool CanDiscount                   = false,
    bool CanChangeStore                = false,
    bool CanSellNegativeStock          = false,
    bool CanManageDevices              = false,
    decimal MaxDiscountPctLine         = 0m,
    decimal MaxDiscountPctInvoice      = 0m,
    decimal MaxPriceChangePct          = 0m,
    int BackdateMaxDays                = 0,
    // Backoffice CRUD
    bool CanEditSalesInvoice           = false,
    bool CanCreatePurchaseInvoice      = false,
    bool CanEditPurchaseInvoice        = false,
    bool CanCreateVoucher              = false,
    bool CanEditVoucher                = false,
    bool CanQuickAddItems              = false,
    bool CanCreateExpense              = false,
    bool CanEditExpense                = false,
    bool CanCreateRevenue              = false,
    bool CanEditRevenue                = false,
    bool CanManageParties              = false,
    bool CanViewJournals               = false,
    bool CanCreateJournal              = false,
    bool CanEditJournal                = false,
    bool CanDeleteJournal              = false,
    bool CanPostJournal                = false,
    bool CanEditItems                  = false,
    bool CanDeleteItems                = false,
    bool CanViewSalesInvoices          = false,
    bool CanViewPurchaseInvoices       = false,
    bool CanViewVouchers               = false,
    bool CanViewExpenses               = false,
    bool CanViewRevenues               = false,
    bool CanPrintInvoice               = false,
    bool CanPrintVoucher               = false,
    bool CanPrintJournal               = false,
    bool CanViewReports                = false,
    bool CanChangeCashAccount          = false,
    bool CanChangeCostCenter           = false
)
{
    // Builds the all-defaults instance, so every flag is false and every limit is zero, for
    // example a MaxDiscountPctLine of 0m. This works only while every parameter keeps a default
    // value. Both Denied and FullAccess are expression-bodied, so each read returns a fresh
    // instance. FullAccess names every flag explicitly, so a flag added to the record without also
    // being added there stays false for the super-user. Its limits are fixed values of 100 percent
    // and 365 days, not unbounded ones.
    public static EffectivePermissionsDto Denied => new();

    /// <summary>Back-office super-user. Every flag is true.</summary>
    public static EffectivePermissionsDto FullAccess => new(
        CanViewDashboard: true, CanViewAccounts: true, CanPrintStatement: true,
        CanViewInventory: true, CanViewCostPrice: true, CanCountStock: true,
        CanApproveStockCount: true, CanCreateSalesInvoice: true,
        CanSellCash: true, CanSellCredit: true, CanChangePrice: true,
        CanDiscount: true, CanChangeStore: true, CanSellNegativeStock: true,
        CanManageDevices: true,
        MaxDiscountPctLine: 100m, MaxDiscountPctInvoice: 100m, MaxPriceChangePct: 100m,
        BackdateMaxDays: 365,
        CanEditSalesInvoice: true, CanCreatePurchaseInvoice: true,
        CanEditPurchaseInvoice: true, CanCreateVoucher: true, CanEditVoucher: true,
        CanQuickAddItems: true, CanCreateExpense: true, CanEditExpense: true,
        CanCreateRevenue: true, CanEditRevenue: true, CanManageParties: true,
        CanViewJournals: true, CanCreateJournal: true, CanEditJournal: true,
        CanDeleteJournal: true, CanPostJournal: true,
        CanEditItems: true, CanDeleteItems: true,
        CanViewSalesInvoices: true, CanViewPurchaseInvoices: true, CanViewVouchers: true,
        CanViewExpenses: true, CanViewRevenues: true,
        CanPrintInvoice: true, CanPrintVoucher: true, CanPrintJournal: true,
        CanViewReports: true, CanChangeCashAccount: true, CanChangeCostCenter: true);
}
