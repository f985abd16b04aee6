/*
 * Defines the mobile gateway's request and response shapes: a set of per-feature permission flags
 * for updating a user's mobile access, and a flat record describing one recent activity entry.
 */
namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Any flag a caller omits takes its default. Only seven of the 24 default to true: dashboard,
/// accounts, statement printing, sales invoice creation, voucher creation, inventory viewing and
/// reports.
/// </summary>
public sealed record UpdateUserMobilePermissionsRequest(
    bool CanViewDashboard = true,
    bool CanViewAccounts = true,
    bool CanPrintStatement = true,
    bool CanManageParties = false,
    bool CanCreateSalesInvoice = true,
    bool CanEditSalesInvoice = false,
    bool CanCreatePurchaseInvoice = false,
    bool CanEditPurchaseInvoice = false,
    bool CanCreateVoucher = true,
    bool CanEditVoucher = false,
    bool CanViewJournals = false,
    bool CanCreateJournal = false,
    bool CanEditJournal = false,
    bool CanPostJournal = false,
    bool CanViewInventory = true,
    bool CanQuickAddItems = false,
    bool CanEditItems = false,
    bool CanChangePrice = false,
    bool CanCountStock = false,
    bool CanApproveStockCount = false,
    bool CanViewCostPrice = false,
    bool CanViewReports = true,
    bool CanChangeCashAccount = false,
    bool CanChangeCostCenter = false);

/// <summary>
/// Kind and Status are plain strings, so nothing here limits them to a fixed set of values.
/// </summary>
public sealed record RecentActivityDto(string Kind, string Code, string Title, decimal Amount, DateTime Date, string Status);
