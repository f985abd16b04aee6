/*
 * Turns a navigation name chosen in the home shell into either a newly built screen form or an
 * action that runs at once. Before anything opens, workspace settings, enabled business sectors
 * and view permissions are checked. CreateScreen returns an unshown Form, or null when something
 * blocks it. A name listed only in ActionRoutes is handed on to TryRunAction, which runs dialogs,
 * database tasks and restarts itself. Static route sets drive the dispatch, the sector gates and a
 * one-time drift check against DaqiqNavCatalog, which GetQuickActions triggers before it builds
 * the home quick-action list. Disclosure actions read fiscal years from the REGs table through one
 * shared DatabaseAccess instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms._Regs;
using RalveDor.AppForms.Accounts;
using RalveDor.AppForms.Accounts.WpfNative;
using RalveDor.AppForms.AI;
using RalveDor.AppForms.Assets;
using RalveDor.AppForms.CashFlow;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.Contracts;
using RalveDor.AppForms.CurrencyScreens;
using RalveDor.AppForms.DashBorad;
using RalveDor.AppForms.Expenses;
using RalveDor.AppForms.FiscalYears;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.Leases;
using RalveDor.AppForms.LettersOfCredit;
using RalveDor.AppForms.Partner;
using RalveDor.AppForms.Payroll;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.Projects.Operations;
using RalveDor.AppForms.Replenishment;
using RalveDor.AppForms.Revenues;
using RalveDor.AppForms.Sanadat;
using RalveDor.AppForms.Security;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.Sharing;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Inventory;
using RalveDor.AppReports.Operations;
using RalveDor.AppReports.Projects;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Home
{
    /// <summary>مسارات النقرة الفردية: شاشة أو إجراء.</summary>
    public static class NavigationRouter
    {
        /// <summary>
        /// One DatabaseAccess instance is shared by every static caller in this class. Only the two
        /// fiscal-year lookups behind the disclosure actions query through it, so nothing else here
        /// touches the database directly.
        /// </summary>
        private static readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// تحدد ما إذا كان العنصر يُعالَج كشاشة أو كإجراء.
        /// </summary>
        public static NavItemKind? GetRouteKind(string navName)
        {
            // A null, empty or whitespace name gets no kind instead of an exception, so callers
            // can pass raw tile keys without checking them first.
            if (string.IsNullOrWhiteSpace(navName))
                return null;

            // ScreenRoutes is tested before ActionRoutes, so a name placed in both sets would be
            // reported as a screen. Both sets ignore letter case, so "Store" and "STORE" resolve
            // the same way.
            if (ScreenRoutes.Contains(navName))
                return NavItemKind.Screen;

            if (ActionRoutes.Contains(navName))
                return NavItemKind.Action;

            // Null also comes back for names that CreateScreen still handles as switch aliases but
            // that neither set lists, such as PrescriptionsWpf, OpeningBalancesEntry or
            // CardSettlementForm. Callers that rely on GetRouteKind alone will treat those names
            // as unknown.
            return null;
        }

        /// <summary>
        /// يفحص اتساق <see cref="DaqiqNavCatalog"/> مع <see cref="ScreenRoutes"/> و<see cref="ActionRoutes"/>.
        /// </summary>
        public static List<string> DescribeRouteDrift()
        {
            // Issues are collected as readable text, not codes; VerifyRoutesOnce joins them into
            // one log warning.
            var issues = new List<string>();
            // The catalog is folded into a case-insensitive dictionary keyed by item name. When
            // two catalog items share a name, only the first one seen is kept, so duplicates are
            // neither reported nor compared against the route sets.
            var fromCatalog = new Dictionary<string, NavItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in DaqiqNavCatalog.GetAllItems())
            {
                // Null items and items with a blank name are skipped, so they never show up as
                // drift.
                if (it == null || string.IsNullOrWhiteSpace(it.Name)) continue;
                if (!fromCatalog.ContainsKey(it.Name))
                    fromCatalog[it.Name] = it;
            }

            foreach (var kv in fromCatalog)
            {
                var it = kv.Value;
                // Any kind other than Screen is treated as an action in this check. A further
                // NavItemKind value would therefore be compared against ActionRoutes, not reported
                // on its own.
                var isScreen = it.Kind == NavItemKind.Screen;
                if (isScreen && !ScreenRoutes.Contains(it.Name))
                {
                    // The message separates a misfiled name from a missing one. For example, an
                    // item of kind Screen whose name is only in ActionRoutes gets the first text.
                    // A Screen item whose name is in neither set gets the second. The item's title
                    // is added to make the line easy to find.
                    issues.Add(ActionRoutes.Contains(it.Name)
                        ? "Catalog=Screen لكن الاسم موجود في ActionRoutes: " + it.Name + " — " + it.Title
                        : "Catalog=Screen لكن لا يوجد في ScreenRoutes: " + it.Name + " — " + it.Title);
                }
                else if (!isScreen && !ActionRoutes.Contains(it.Name))
                {
                    // This mirrors the screen branch: an action-kind item found only in
                    // ScreenRoutes is reported as misfiled, and one absent from both sets is
                    // reported as missing.
                    issues.Add(ScreenRoutes.Contains(it.Name)
                        ? "Catalog=Action لكن الاسم موجود في ScreenRoutes: " + it.Name + " — " + it.Title
                        : "Catalog=Action لكن لا يوجد في ActionRoutes: " + it.Name + " — " + it.Title);
                }

                // The hidden-permission test runs apart from the route tests, so a single catalog
                // item can add two issues: one for its route and one for its permission key.
                if (!string.IsNullOrWhiteSpace(it.PermissionKey)
                    && RalveDor.Permission.AppFormsCatalog.IsHiddenPermissionKey(it.PermissionKey))
                {
                    issues.Add("PermissionKey مخفي يظهر في الكتالوج: " + it.Name + " = " + it.PermissionKey);
                }
            }

            // This is the reverse direction. Every name in ScreenRoutes must have a catalog item,
            // unless it is listed in IntentionalRoutesWithoutTile. It catches routes whose tile
            // was taken out of the catalog while the route stayed.
            foreach (var name in ScreenRoutes)
            {
                if (!fromCatalog.ContainsKey(name) && !IntentionalRoutesWithoutTile.Contains(name))
                    issues.Add("موجود في ScreenRoutes لكن غير موجود في DaqiqNavCatalog: " + name);
            }

            // The same reverse check for ActionRoutes, with the same exemption set.
            foreach (var name in ActionRoutes)
            {
                if (!fromCatalog.ContainsKey(name) && !IntentionalRoutesWithoutTile.Contains(name))
                    issues.Add("موجود في ActionRoutes لكن غير موجود في DaqiqNavCatalog: " + name);
            }

            // The list is empty when catalog and route sets agree. Its order follows catalog
            // iteration first, then ScreenRoutes, then ActionRoutes.
            return issues;
        }

        /// <summary>
        /// فحص مرة واحدة فقط لكل تشغيل — يسجّل تحذيراً ولا يمنع الإطلاق.
        /// </summary>
        public static void VerifyRoutesOnce()
        {
            // Interlocked.Exchange writes 1 and returns the previous value in one atomic step.
            // Only the first caller, on any thread, sees 0 and goes on. Every later call returns
            // at once, even while the first check is still running.
            if (System.Threading.Interlocked.Exchange(ref _routeSelfCheckDone, 1) != 0)
                return;

            // The drift list is built fresh for this single run and is not stored anywhere, so
            // DescribeRouteDrift can still be called directly for an up-to-date report.
            var drift = DescribeRouteDrift();
            if (drift.Count == 0)
                return;

            // All issues go into one warning, with the count at the head and one issue per line.
            // Nothing is thrown, so a mismatched catalog is logged but never stops startup or the
            // quick-action list.
            DaqiqErrorHandling.LogWarning(
                "[NavigationRouter] كشف انحراف بين DaqiqNavCatalog و Routes — " + drift.Count + " مشكلة:" + Environment.NewLine
                + string.Join(Environment.NewLine, drift),
                DaqiqErrorCategory.Ui,
                "VerifyRoutesOnce",
                null,
                "NavigationRouter",
                "route_drift");
        }

        /// <summary>
        /// Holds 0 until VerifyRoutesOnce first runs and 1 after that for the life of the process.
        /// Nothing resets it, so the self-check runs at most once per run.
        /// </summary>
        private static int _routeSelfCheckDone;

        /// <summary>
        /// Names listed here are screens. GetRouteKind and DescribeRouteDrift read membership from
        /// this set, and CreateScreenShell uses it to decide whether to redirect a name to
        /// TryRunAction. A new screen needs an entry here and a matching case in the
        /// CreateScreenShell switch. Without the entry, the drift check reports the catalog item
        /// and GetRouteKind returns null.
        /// </summary>
        private static readonly HashSet<string> ScreenRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.WorkspaceShortcuts,
            ConstNavigationNames.WorkspaceGroups,
            ConstNavigationNames.Store,
            ConstNavigationNames.Units,
            ConstNavigationNames.ItemCat,
            ConstNavigationNames.CostCenter,
            ConstNavigationNames.Users,
            ConstNavigationNames.Roles,
            ConstNavigationNames.RolePermissions,
            ConstNavigationNames.UserPermissions,
            ConstNavigationNames.Items,
            ConstNavigationNames.StoreAdd,
            ConstNavigationNames.ItemsQuickAdd,
            ConstNavigationNames.ItemInfo,
            ConstNavigationNames.BarcodeScales,
            ConstNavigationNames.StoreMove,
            ConstNavigationNames.ItemsMoveCategory,
            ConstNavigationNames.SerialNumber,
            ConstNavigationNames.WarrantyTracking,
            ConstNavigationNames.WarrantyPolicies,
            ConstNavigationNames.Contracts,
            ConstNavigationNames.ContractTemplates,
            ConstNavigationNames.LeaseContracts,
            ConstNavigationNames.Payroll,
            ConstNavigationNames.LettersOfCredit,
            ConstNavigationNames.RestaurantTables,
            ConstNavigationNames.RestaurantKitchen,
            ConstNavigationNames.RestaurantPos,
            ConstNavigationNames.RestaurantReports,
            ConstNavigationNames.PharmacyPrescription,
            ConstNavigationNames.PharmacyPatientDoctor,
            ConstNavigationNames.PharmacyInsuranceClaim,
            ConstNavigationNames.PriceCatalogSearch,
            ConstNavigationNames.StoreTransferReview,
            ConstNavigationNames.AccountExplorer,
            ConstNavigationNames.ChartOfAccounts,
            ConstNavigationNames.PartyAccountsReview,
            ConstNavigationNames.WhatsAppCampaigns,
            ConstNavigationNames.AccountAdd,
            ConstNavigationNames.ManualOpeningBalances,
            ConstNavigationNames.AccountsQuickHub,
            ConstNavigationNames.PaymentCards,
            ConstNavigationNames.CardSettlement,
            ConstNavigationNames.PostingRules,
            ConstNavigationNames.AssetCards,
            ConstNavigationNames.InvestmentProperty,
            ConstNavigationNames.InvestmentPropertyValuation,
            nameof(FrmInvestmentPropertyValuation),
            ConstNavigationNames.AssetClasses,
            ConstNavigationNames.AssetEvents,
            ConstNavigationNames.AssetImpairment,
            ConstNavigationNames.AssetRegister,
            ConstNavigationNames.AssetReconciliation,
            ConstNavigationNames.DepreciationForecast,
            ConstNavigationNames.DepreciationRun,
            ConstNavigationNames.InvoiceInstallmentPlan,
            ConstNavigationNames.AssetDisposal,
            ConstNavigationNames.ProvisionsWizard,
            ConstNavigationNames.AccountReconciliation,
            ConstNavigationNames.DeferredTax,
            ConstNavigationNames.GeneralWorkOrders,
            ConstNavigationNames.ProductionOrder,
            ConstNavigationNames.VehicleMaintenance,
            ConstNavigationNames.MixDesigns,
            ConstNavigationNames.ConcreteOrder,
            ConstNavigationNames.ConcreteDispatch,
            ConstNavigationNames.ConcreteLab,
            ConstNavigationNames.VehicleLogs,
            ConstNavigationNames.ConcreteOperationsCenter,
            ConstNavigationNames.WorkshopWorkers,
            ConstNavigationNames.WorkshopReports,
            ConstNavigationNames.WorkshopRepairOrder,
            ConstNavigationNames.WorkshopWip,
            ConstNavigationNames.StockCount,
            ConstNavigationNames.BulkPriceUpdate,
            ConstNavigationNames.InvoiceInstallmentReport,
            ConstNavigationNames.ReplenishmentPlanner,
            ConstNavigationNames.ImportOrderTracking,
            ConstNavigationNames.ItemReplenishmentProfile,
            ConstNavigationNames.ReplenishmentReports,
            ConstNavigationNames.ProjectRevenue,
            ConstNavigationNames.ProjectsHub,
            ConstNavigationNames.FinancialPackage,
            ConstNavigationNames.FiscalYears,
            ConstNavigationNames.InvoiceReview,
            ConstNavigationNames.InvoiceReviewUnpaid,
            ConstNavigationNames.Installments,
            ConstNavigationNames.DiscountPlans,
            ConstNavigationNames.InvoiceServicePro,
            ConstNavigationNames.InvoicePriceOfferSale,
            ConstNavigationNames.InvoiceSalesPro,
            ConstNavigationNames.InvoiceSalesReturn,
            ConstNavigationNames.InvoicePriceOffer,
            ConstNavigationNames.InvoicePurchasePro,
            ConstNavigationNames.InvoicePurchaseReturn,
            ConstNavigationNames.InvoiceDamaged,
            ConstNavigationNames.POSTerminal,
            ConstNavigationNames.POSSessions,
            ConstNavigationNames.POSTerminals,
            ConstNavigationNames.PrepOrders,
            ConstNavigationNames.Vouchers,
            ConstNavigationNames.QuickPaymentVoucher,
            ConstNavigationNames.QuickReceiptVoucher,
            ConstNavigationNames.MultiVoucher,
            ConstNavigationNames.ExpenseEntry,
            ConstNavigationNames.RevenueEntry,
            ConstNavigationNames.JournalEntries,
            ConstNavigationNames.PendingJournalApproval,
            ConstNavigationNames.RegsAddQuick,
            ConstNavigationNames.TreeSheetJournal,
            ConstNavigationNames.DashboardPlus,
            ConstNavigationNames.ReportCenter,
            ConstNavigationNames.KpiDashboard,
            ConstNavigationNames.AccountStatement,
            ConstNavigationNames.CostCenterStatement,
            ConstNavigationNames.ProjectStatement,
            ConstNavigationNames.ProjectPosition,
            ConstNavigationNames.CostCenterTreeBalances,
            ConstNavigationNames.ProjectWipBalances,
            ConstNavigationNames.BalancesCenter,
            ConstNavigationNames.CashAccountStatement,
            ConstNavigationNames.ProjectsCenter,
            ConstNavigationNames.ProjectDashboard,
            ConstNavigationNames.ProjectCostBreakdown,
            ConstNavigationNames.ProjectBudgetVsActual,
            ConstNavigationNames.ProjectsBacklog,
            ConstNavigationNames.ProjectsAttention,
            ConstNavigationNames.ProjectExpenseBreakdown,
            ConstNavigationNames.ProjectItemsConsumed,
            ConstNavigationNames.ProjectClientStatement,
            ConstNavigationNames.ProjectReports,
            ConstNavigationNames.JournalBook,
            ConstNavigationNames.GeneralLedger,
            ConstNavigationNames.CashReconciliation,
            ConstNavigationNames.ReceivablesDue,
            ConstNavigationNames.TrialBalance,
            ConstNavigationNames.IncomeStatement,
            ConstNavigationNames.IncomeStatementSummary,
            ConstNavigationNames.DisclosureCatalog,
            ConstNavigationNames.BalanceSheet,
            ConstNavigationNames.BalanceSheetInterim,
            ConstNavigationNames.EquityChangesStatement,
            ConstNavigationNames.CashFlowStatement,
            ConstNavigationNames.CashFlowReview,
            ConstNavigationNames.CashFlowRules,
            ConstNavigationNames.InventoryLedger,
            ConstNavigationNames.CompanyCostStatement,
            ConstNavigationNames.ReceivablesAging,
            ConstNavigationNames.PayablesAging,
            ConstNavigationNames.SystemLog,
            ConstNavigationNames.InvoicesRegister,
            ConstNavigationNames.SalesStatement,
            ConstNavigationNames.SalesAnalytics,
            ConstNavigationNames.CashVouchersReport,
            ConstNavigationNames.InvoicesByUser,
            ConstNavigationNames.CashVsCredit,
            ConstNavigationNames.RevenueExpenseSummary,
            ConstNavigationNames.SalesByCustomer,
            ConstNavigationNames.PurchasesBySupplier,
            ConstNavigationNames.SalesForecast,
            ConstNavigationNames.StockOnHand,
            ConstNavigationNames.ItemMovement,
            ConstNavigationNames.InventoryInsights,
            ConstNavigationNames.InventoryByStoreSummary,
            ConstNavigationNames.ExpiryBatches,
            ConstNavigationNames.CurrenciesList,
            ConstNavigationNames.CurrencyRevaluation,
            ConstNavigationNames.ExchangeRates,
            ConstNavigationNames.FiscalYearsManage,
            ConstNavigationNames.AiAssistant,
            ConstNavigationNames.Shortcuts,
            ConstNavigationNames.SupportCenter,
            ConstNavigationNames.FirstRunWizard,
            ConstNavigationNames.CentralUsers,
            ConstNavigationNames.AccountSessions,
            ConstNavigationNames.BackupManager,
            ConstNavigationNames.BackupRestore,
            ConstNavigationNames.DatabaseBackupRestore,
            ConstNavigationNames.DatabaseMaintenance,
            ConstNavigationNames.DbMigrations,
            ConstNavigationNames.AccountingDebitCreditVerify,
            ConstNavigationNames.SqlConsole,
            ConstNavigationNames.SystemSettings,
            ConstNavigationNames.AppPrintStyleSettings,
            ConstNavigationNames.SystemInvPrint,
            ConstNavigationNames.MobileGateway,
        };

        /// <summary>
        /// Names listed here are actions. When CreateScreen receives one that is not also in
        /// ScreenRoutes, it runs TryRunAction instead of building a form. A new action needs an
        /// entry here and a case in the TryRunAction switch, or it ends in LogInvalidActionName and
        /// a false result.
        /// </summary>
        private static readonly HashSet<string> ActionRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.PriceLabelBlue,
            ConstNavigationNames.NewClientAdd,
            ConstNavigationNames.NewMedicianAdd,
            ConstNavigationNames.NewSuppliersAdd,
            ConstNavigationNames.NewEmployeeAdd,
            ConstNavigationNames.NewProject,
            ConstNavigationNames.ContractNew,
            ConstNavigationNames.DisclosurePpe,
            ConstNavigationNames.ProjectCompletionWizard,
            ConstNavigationNames.ProjectFinancialClose,
            ConstNavigationNames.ProgressBillings,
            ConstNavigationNames.ProjectWages,
            ConstNavigationNames.ProjectExpenseAdd,
            ConstNavigationNames.SubcontractorBill,
            ConstNavigationNames.ProjectAdvanceReceipt,
            ConstNavigationNames.ProjectCollection,
            ConstNavigationNames.DisclosureReceivables,
            ConstNavigationNames.DisclosureInventory,
            ConstNavigationNames.DisclosurePayables,
            ConstNavigationNames.DisclosureEquity,
            ConstNavigationNames.DisclosureCash,
            ConstNavigationNames.DisclosureRevenue,
            ConstNavigationNames.DisclosureExpenses,
            ConstNavigationNames.DbSettings,
            ConstNavigationNames.CreateDatabase,
            ConstNavigationNames.NewDatabase,
            ConstNavigationNames.ReportGuide,
            ConstNavigationNames.AppGuideTutorial,
            ConstNavigationNames.InitialSetup,
            ConstNavigationNames.Logout,
            ConstNavigationNames.RestartProgram,
            ConstNavigationNames.ReorderPurchaseInvoice,
        };

        /// <summary>مسارات موثقة لا يجمعها كتالوج الشريط — لا يُحذَّر منها في فحص الانحراف.</summary>
        private static readonly HashSet<string> IntentionalRoutesWithoutTile = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.AccountExplorer,
            nameof(FrmInvestmentPropertyValuation),
            ConstNavigationNames.RestaurantPos,
            ConstNavigationNames.ReorderPurchaseInvoice,
        };

        /// <summary>
        /// EnsureSectorAllowed reads this set to apply the pharmacy sector gate. Both the plain
        /// pharmacy names and their Wpf aliases are listed, so the gate applies whichever of the
        /// two reaches CreateScreen.
        /// </summary>
        private static readonly HashSet<string> PharmacySectorRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.PharmacyPrescription,
            ConstNavigationNames.PrescriptionsWpf,
            ConstNavigationNames.PharmacyPatientDoctor,
            ConstNavigationNames.PharmacyPatientDoctorWpf,
            ConstNavigationNames.PharmacyInsuranceClaim,
            ConstNavigationNames.PharmacyInsuranceClaimWpf,
        };

        // إنشاء شاشة مطلوبة
        public static Form CreateScreen(string navName)
            => CreateScreen(navName, null);

        /// <summary>
        /// Throws away the failure text. Callers that must tell a blocked or cancelled open apart
        /// from a crash should use the three-argument overload, where only an unexpected exception
        /// sets failureToken.
        /// </summary>
        public static Form CreateScreen(string navName, IWin32Window owner)
            => CreateScreen(navName, owner, out _);

        /// <summary>
        /// إنشاء شاشة دون فتحها؛ يعيد <paramref name="failureToken"/> عند فشل غير متوقع.
        /// </summary>
        public static Form CreateScreen(string navName, IWin32Window owner, out string failureToken)
        {
            // The shell decides what to build. The UIA provider guard is attached only to a real
            // form, so every null path (gate refusal, permission refusal, action redirect, unknown
            // name or exception) skips it.
            var form = CreateScreenShell(navName, owner, out failureToken);
            if (form != null)
                DaqiqUiaProviderGuard.Attach(form);
            return form;
        }

        private static Form CreateScreenShell(string navName, IWin32Window owner, out string failureToken)
        {
            // Stays null on every refusal and success path. It is set only in the catch block for
            // exceptions that are not user-facing validation.
            failureToken = null;
            try
            {
                // The redirect applies only to names that are absent from ScreenRoutes and present
                // in ActionRoutes. A name in neither set is not turned away here: it still goes
                // through the gates and the switch, which is how alias cases that neither set
                // lists get handled.
                if (!ScreenRoutes.Contains(navName ?? string.Empty))
                {
                    if (ActionRoutes.Contains(navName ?? string.Empty))
                    {
                        // TryRunAction runs its own workspace and sector gates, so they are not
                        // repeated here. By the time it returns, the action has already happened
                        // or been refused. Null tells the caller there is no form to show, and its
                        // bool result is ignored.
                        TryRunAction(navName, owner);
                        return null;
                    }
                }

                // These two gates run before any case, so every screen name, aliases included,
                // must pass the workspace filter and the sector filter. Each gate shows its own
                // message on refusal, so this method just returns null without saying anything
                // more.
                if (!EnsureNavigationAllowed(navName, owner))
                    return null;

                if (!EnsureSectorAllowed(navName, owner))
                    return null;

                // Unlike the route sets, a switch on strings compares case-sensitively. A name
                // that differs from a listed constant only in letter case passes the set tests
                // above, matches no case, falls through to LogInvalidNavName and comes back as
                // null.
                switch (navName)
                {
                    case ConstNavigationNames.WorkspaceShortcuts:
                        // This is the pattern most cases follow: check view permission under a
                        // form type name, return null if denied, otherwise construct the screen.
                        // PermissionUI.EnsureCanView shows its own refusal, so the case adds no
                        // message.
                        if (!PermissionUI.EnsureCanView(typeof(FrmComInFo).Name, owner)) return null;
                        return new FrmComInFo();

                    case ConstNavigationNames.WorkspaceGroups:
                        if (!PermissionUI.EnsureCanView(nameof(FrmCompanyPortfolio), owner)) return null;
                        return new FrmCompanyPortfolio();

                    case ConstNavigationNames.Store:
                        if (!PermissionUI.EnsureCanView(typeof(FrmStore).Name, owner)) return null;
                        return new FrmStore();

                    case ConstNavigationNames.Units:
                        if (!PermissionUI.EnsureCanView(typeof(FrmUnits).Name, owner)) return null;
                        return new FrmUnits();

                    case ConstNavigationNames.ItemCat:
                        if (!PermissionUI.EnsureCanView(typeof(FrmItemCat).Name, owner)) return null;
                        // The permission key is the FrmItemCat type name, but the form built is
                        // the WPF screen. A grant stored for FrmItemCat therefore controls the WPF
                        // replacement. The cost-center, barcode-label and item-search cases below
                        // do the same.
                        return new RalveDor.AppForms.ItemCat.FrmItemsCatWpf();

                    case ConstNavigationNames.CostCenter:
                        if (!PermissionUI.EnsureCanView(typeof(FrmCostCenter).Name, owner)) return null;
                        return new RalveDor.AppForms.CenterCost.FrmCostCenterWpf();

                    case ConstNavigationNames.Users:
                        if (!PermissionUI.EnsureCanView(typeof(FrmUsers).Name, owner)) return null;
                        return new FrmUsers();

                    case ConstNavigationNames.Roles:
                        if (!PermissionUI.EnsureCanView(typeof(FrmRoles).Name, owner)) return null;
                        return new FrmRoles();

                    case ConstNavigationNames.RolePermissions:
                        if (!PermissionUI.EnsureCanView(nameof(RalveDor.AppForms.Permission.FrmRolePermissionsWpfHost), owner)) return null;
                        return new RalveDor.AppForms.Permission.FrmRolePermissionsWpfHost();

                    case ConstNavigationNames.UserPermissions:
                        if (!PermissionUI.EnsureCanView(nameof(RalveDor.AppForms.Permission.FrmUserPermissionsWpfHost), owner)) return null;
                        return new RalveDor.AppForms.Permission.FrmUserPermissionsWpfHost();

                    case ConstNavigationNames.Items:
                        if (!PermissionUI.EnsureCanView(nameof(RalveDor.AppForms.Items.FrmItemsWpfHost), owner)) return null;
                        return new RalveDor.AppForms.Items.FrmItemsWpfHost();

                    case ConstNavigationNames.StoreAdd:
                        if (!PermissionUI.EnsureCanView(typeof(FrmItemsAdd).Name, owner)) return null;
                        return new RalveDor.AppForms.Items.FrmItemsAddWpf(0);

                    case ConstNavigationNames.ItemsQuickAdd:
                        if (!PermissionUI.EnsureCanView(nameof(FrmItemsQuickAddWpf), owner)) return null;
                        return new FrmItemsQuickAddWpf();

                    case ConstNavigationNames.ItemInfo:
                        if (!PermissionUI.EnsureCanView(typeof(FrmPrintBarcodeLabels).Name, owner)) return null;
                        return new RalveDor.AppForms.WpfNative.FrmBarcodeLabelsWpf();

                    case ConstNavigationNames.BarcodeScales:
                        if (!PermissionUI.EnsureCanView(typeof(FrmScaleSyncCenter).Name, owner)) return null;
                        return new FrmScaleSyncCenter();

                    case ConstNavigationNames.StoreMove:
                        if (!PermissionUI.EnsureCanView(typeof(FrmStoreTransfer).Name, owner)) return null;
                        return new FrmStoreTransfer();

                    case ConstNavigationNames.ItemsMoveCategory:
                        if (!PermissionUI.EnsureCanView(typeof(FrmItemsMoveCategory).Name, owner)) return null;
                        return new FrmItemsCategoryTransferWpf();

                    case ConstNavigationNames.SerialNumber:
                        // The services-sector check runs before the permission check. With the
                        // sector off, the user sees the sector message and is never asked about
                        // permission. EnsureSerialSectorAllowed reads only the
                        // BusinessTypeServices setting.
                        if (!EnsureSerialSectorAllowed(owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmItemSerialsWpfHost), owner)) return null;
                        return new FrmItemSerialsWpfHost();

                    case ConstNavigationNames.WarrantyTracking:
                        // Both warranty screens go through the same gate, which passes when the
                        // services sector setting is on or when WarrantyPolicyService reports the
                        // feature enabled.
                        if (!EnsureWarrantyPoliciesAvailable(owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmWarrantyTrackingWpfHost), owner)) return null;
                        return new FrmWarrantyTrackingWpfHost();

                    case ConstNavigationNames.WarrantyPolicies:
                        if (!EnsureWarrantyPoliciesAvailable(owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(RalveDor.AppForms.Warranty.FrmWarrantyPoliciesWpfHost), owner)) return null;
                        return new RalveDor.AppForms.Warranty.FrmWarrantyPoliciesWpfHost();

                    case ConstNavigationNames.Contracts:
                        // The contracts module gate comes before the permission check here and in
                        // the ContractTemplates case and the ContractNew action, so a disabled
                        // module gives its own message first.
                        if (!ContractsModuleGate.EnsureEnabled(owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmContractsWpfHost), owner)) return null;
                        return new FrmContractsWpfHost();

                    case ConstNavigationNames.ContractTemplates:
                        if (!ContractsModuleGate.EnsureEnabled(owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmContractTemplatesWpfHost), owner)) return null;
                        return new FrmContractTemplatesWpfHost();

                    case ConstNavigationNames.LeaseContracts:
                        if (!PermissionUI.EnsureCanView(typeof(FrmLeaseContracts).Name, owner)) return null;
                        return new FrmLeaseContracts();

                    case ConstNavigationNames.Payroll:
                        if (!PermissionUI.EnsureCanView(typeof(FrmPayroll).Name, owner)) return null;
                        return new FrmPayroll();

                    case ConstNavigationNames.LettersOfCredit:
                        if (!PermissionUI.EnsureCanView(typeof(FrmLettersOfCredit).Name, owner)) return null;
                        return new FrmLettersOfCredit();

                    case ConstNavigationNames.RestaurantTables:
                        // EnsureRestaurantSectorAllowed lets an archived restaurant sector through
                        // after an informational notice. Only a fully inactive sector stops the
                        // tables, kitchen and reports screens.
                        if (!EnsureRestaurantSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmRestaurantTablesWpfHost), owner)) return null;
                        return new FrmRestaurantTablesWpfHost();

                    case ConstNavigationNames.RestaurantKitchen:
                        if (!EnsureRestaurantSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmRestaurantKitchenWpfHost), owner)) return null;
                        return new FrmRestaurantKitchenWpfHost();

                    case ConstNavigationNames.RestaurantPos:
                        // RestaurantPos has no restaurant archive check in this case. Its
                        // restaurant and POS visibility checks happen earlier, in the
                        // PosSectorRoutes branch of EnsureSectorAllowed. It opens the same
                        // FrmInvoicePos as the POSTerminal case.
                        if (!PermissionUI.EnsureCanView(typeof(FrmInvoicePos).Name, owner)) return null;
                        return new FrmInvoicePos();

                    case ConstNavigationNames.RestaurantReports:
                        if (!EnsureRestaurantSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(nameof(FrmRestaurantReportsWpfHost), owner)) return null;
                        return new FrmRestaurantReportsWpfHost();

                    case ConstNavigationNames.PharmacyPrescription:
                    case ConstNavigationNames.PrescriptionsWpf:
                        // The plain and Wpf names share one case and one permission key, the Wpf
                        // constant. A grant under that key opens the screen whichever name was
                        // used.
                        if (!PermissionUI.EnsureCanView(ConstNavigationNames.PrescriptionsWpf, owner)) return null;
                        return new FrmPharmacyPrescriptionWpfHost();

                    case ConstNavigationNames.PharmacyPatientDoctor:
                    case ConstNavigationNames.PharmacyPatientDoctorWpf:
                        if (!PermissionUI.EnsureCanView(ConstNavigationNames.PharmacyPatientDoctorWpf, owner)) return null;
                        return new FrmPharmacyPatientDoctorWpfHost();

                    case ConstNavigationNames.PharmacyInsuranceClaim:
                    case ConstNavigationNames.PharmacyInsuranceClaimWpf:
                        if (!PermissionUI.EnsureCanView(ConstNavigationNames.PharmacyInsuranceClaimWpf, owner)) return null;
                        return new FrmPharmacyInsuranceClaimWpfHost();

                    case ConstNavigationNames.PriceCatalogSearch:
                        if (!PermissionUI.EnsureCanView(typeof(FrmItemSearch).Name, owner)) return null;
                        return new FrmItemsSearchWpf();

                    case ConstNavigationNames.StoreTransferReview:
                        if (!PermissionUI.EnsureCanView(typeof(FrmStoreTransferReview).Name, owner)) return null;
                        return new FrmStoreTransferReview();

                    case ConstNavigationNames.AccountExplorer:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAccountCategory).Name, owner)) return null;
                        return new FrmAccountCategory();

                    case ConstNavigationNames.ChartOfAccounts:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAccountAddEdit).Name, owner)) return null;
                        // ChartOfAccounts and AccountAdd share the FrmAccountAddEdit permission
                        // key but build different screens. AccountAdd gets its form from the
                        // CreateNewTab factory, not from a constructor.
                        return new FrmAccountsNativeWpfHost();

                    case ConstNavigationNames.AccountAdd:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAccountAddEdit).Name, owner)) return null;
                        return FrmAccountEditorWpf.CreateNewTab(0);

                    case ConstNavigationNames.PartyAccountsReview:
                        if (!PermissionUI.EnsureCanView(nameof(FrmPartyAccountsReview), owner)) return null;
                        return new FrmPartyAccountsReview();

                    case ConstNavigationNames.WhatsAppCampaigns:
                    // The form's class name also works as a navigation name here. It is not listed
                    // in any route set, so GetRouteKind returns null for it while CreateScreen
                    // still opens the screen.
                    case nameof(FrmWhatsAppCampaignsHub):
                        if (!PermissionUI.EnsureCanView(nameof(FrmWhatsAppCampaignsHub), owner)) return null;
                        return new FrmWhatsAppCampaignsHub();

                    case ConstNavigationNames.ManualOpeningBalances:
                    // OpeningBalancesEntry is an alias that only this switch knows about. Both
                    // names check permission under the FrmManualOpeningBalances type name and
                    // build the WPF host.
                    case ConstNavigationNames.OpeningBalancesEntry:
                        if (!PermissionUI.EnsureCanView(typeof(FrmManualOpeningBalances).Name, owner)) return null;
                        return new FrmManualOpeningBalancesWpfHost();

                    case ConstNavigationNames.AccountsQuickHub:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAccountsQuickHub).Name, owner)) return null;
                        return new FrmAccountsQuickHub();

                    case ConstNavigationNames.PaymentCards:
                        if (!PermissionUI.EnsureCanView(typeof(FrmPaymentCardsWpfHost).Name, owner)) return null;
                        return new FrmPaymentCardsWpfHost();

                    case ConstNavigationNames.CardSettlement:
                    // CardSettlement and its Form alias both check the CardSettlementForm key.
                    // Both are in InventoryWarehouseRoutes, so the inventory sector gate applies
                    // to either one.
                    case ConstNavigationNames.CardSettlementForm:
                        if (!PermissionUI.EnsureCanView(ConstNavigationNames.CardSettlementForm, owner)) return null;
                        return new FrmCardSettlementWpfHost();

                    case ConstNavigationNames.PostingRules:
                        if (!PermissionUI.EnsureCanView(nameof(FrmPostingRulesWpfHost), owner)) return null;
                        return new FrmPostingRulesWpfHost();

                    case ConstNavigationNames.AssetCards:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAssetCards).Name, owner)) return null;
                        return new FrmAssetCards();

                    case ConstNavigationNames.InvestmentProperty:
                        if (!PermissionUI.EnsureCanView(typeof(FrmInvestmentProperty).Name, owner)) return null;
                        return new FrmInvestmentProperty();

                    case ConstNavigationNames.InvestmentPropertyValuation:
                    // The class-name alias is also listed in ScreenRoutes and
                    // IntentionalRoutesWithoutTile. That lets it be routed as a screen without a
                    // catalog tile, and the drift check does not flag it.
                    case nameof(FrmInvestmentPropertyValuation):
                        if (!PermissionUI.EnsureCanView(nameof(FrmInvestmentPropertyValuation), owner)) return null;
                        return new FrmInvestmentPropertyValuation(null);

                    case ConstNavigationNames.AssetClasses:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAssetClassesWpfHost), owner)) return null;
                        return new FrmAssetClassesWpfHost();

                    case ConstNavigationNames.AssetEvents:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAssetEventsWpfHost), owner)) return null;
                        return new FrmAssetEventsWpfHost();

                    case ConstNavigationNames.AssetImpairment:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAssetImpairmentWpfHost), owner)) return null;
                        return new FrmAssetImpairmentWpfHost();

                    case ConstNavigationNames.AssetRegister:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAssetRegisterWpfHost), owner)) return null;
                        return new FrmAssetRegisterWpfHost();

                    case ConstNavigationNames.AssetReconciliation:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAssetReconciliationWpfHost), owner)) return null;
                        return new FrmAssetReconciliationWpfHost();

                    case ConstNavigationNames.DepreciationForecast:
                        if (!PermissionUI.EnsureCanView(nameof(FrmDepreciationForecastWpfHost), owner)) return null;
                        return new FrmDepreciationForecastWpfHost();

                    case ConstNavigationNames.DepreciationRun:
                        if (!PermissionUI.EnsureCanView(typeof(FrmDepreciationRun).Name, owner)) return null;
                        return new FrmDepreciationRun();

                    case ConstNavigationNames.InvoiceInstallmentPlan:
                        if (!PermissionUI.EnsureCanView(typeof(FrmInstallmentInterestAmortization).Name, owner)) return null;
                        return new FrmInstallmentInterestAmortization();

                    case ConstNavigationNames.AssetDisposal:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAssetDisposalWpfHost), owner)) return null;
                        return new FrmAssetDisposalWpfHost();

                    case ConstNavigationNames.ProvisionsWizard:
                        if (!PermissionUI.EnsureCanView(typeof(FrmProvisionsWizard).Name, owner)) return null;
                        return new FrmProvisionsWizard();

                    case ConstNavigationNames.AccountReconciliation:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAccountReconciliation).Name, owner)) return null;
                        return new FrmAccountReconciliation();

                    case ConstNavigationNames.DeferredTax:
                        if (!PermissionUI.EnsureCanView(typeof(FrmDeferredTax).Name, owner)) return null;
                        return new FrmDeferredTax();

                    case ConstNavigationNames.GeneralWorkOrders:
                        // Factory-operations screens pass through a keyword-based visibility check
                        // and then the client-management archive gate. The nav name handed in
                        // decides both the keyword match and the archive lookup.
                        if (!EnsureFactoryOperationsSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmProductionOrder).Name, owner)) return null;
                        return new FrmProductionOrder();

                    case ConstNavigationNames.ProductionOrder:
                        if (!EnsureFactoryOperationsSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmProductionBoard).Name, owner)) return null;
                        return new FrmProductionBoard();

                    case ConstNavigationNames.VehicleMaintenance:
                        if (!EnsureFactoryOperationsSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmVehicles).Name, owner)) return null;
                        return new FrmVehicles();

                    case ConstNavigationNames.MixDesigns:
                    case nameof(FrmMixDesigns):
                        // Alias cases hand in the canonical constant, not navName. The sector
                        // visibility, keyword and archive checks therefore see the same name
                        // whether the constant or the form's class name arrived.
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.MixDesigns, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmMixDesigns).Name, owner)) return null;
                        return new FrmMixDesigns();

                    case ConstNavigationNames.ConcreteOrder:
                    case nameof(FrmConcreteOrders):
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.ConcreteOrder, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmConcreteOrders).Name, owner)) return null;
                        return new FrmConcreteOrders();

                    case ConstNavigationNames.ConcreteDispatch:
                    case nameof(FrmConcreteDispatches):
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.ConcreteDispatch, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmConcreteDispatches).Name, owner)) return null;
                        return new FrmConcreteDispatches();

                    case ConstNavigationNames.ConcreteLab:
                    case nameof(FrmConcreteLabTests):
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.ConcreteLab, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmConcreteLabTests).Name, owner)) return null;
                        return new FrmConcreteLabTests();

                    case ConstNavigationNames.VehicleLogs:
                    case nameof(FrmVehicleLogs):
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.VehicleLogs, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmVehicleLogs).Name, owner)) return null;
                        return new FrmVehicleLogs();

                    case ConstNavigationNames.ConcreteOperationsCenter:
                    case nameof(FrmConcreteOperationsCenter):
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.ConcreteOperationsCenter, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmConcreteOperationsCenter).Name, owner)) return null;
                        return new FrmConcreteOperationsCenter();

                    case ConstNavigationNames.WorkshopWorkers:
                        // WorkshopWorkers uses the factory-items variant. It passes outright when
                        // projects and contracts are visible or the contracting business type is
                        // selected, and only otherwise falls back to the factory-operations
                        // checks.
                        if (!EnsureFactoryItemsSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmWorkshopWorkers).Name, owner)) return null;
                        return new FrmWorkshopWorkers();

                    case ConstNavigationNames.WorkshopReports:
                        if (!EnsureFactoryOperationsSectorAllowed(navName, owner)) return null;
                        if (!PermissionUI.EnsureCanView(typeof(FrmWorkshopReport).Name, owner)) return null;
                        return new FrmWorkshopReport();

                    case ConstNavigationNames.WorkshopRepairOrder:
                    case ConstNavigationNames.WorkshopRepairOrderForm:
                        // The canonical constant drives the sector checks, while the permission
                        // key is the Form alias. The WorkshopWip case below is built the same way.
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.WorkshopRepairOrder, owner)) return null;
                        if (!PermissionUI.EnsureCanView(ConstNavigationNames.WorkshopRepairOrderForm, owner)) return null;
                        return new FrmWorkshopRepairOrderWpfHost();

                    case ConstNavigationNames.WorkshopWip:
                    case ConstNavigationNames.WorkshopWipForm:
                        if (!EnsureFactoryOperationsSectorAllowed(ConstNavigationNames.WorkshopWip, owner)) return null;
                        if (!PermissionUI.EnsureCanView(ConstNavigationNames.WorkshopWipForm, owner)) return null;
                        return new FrmWorkshopWipReportWpfHost();

                    case ConstNavigationNames.StockCount:
                        if (!PermissionUI.EnsureCanView(typeof(FrmStockCount).Name, owner)) return null;
                        return new FrmStockCount();

                    case ConstNavigationNames.BulkPriceUpdate:
                        if (!PermissionUI.EnsureCanView(typeof(FrmBulkPriceUpdate).Name, owner)) return null;
                        return new FrmBulkPriceUpdate();

                    case ConstNavigationNames.InvoiceInstallmentReport:
                        if (!PermissionUI.EnsureCanView(typeof(FrmInstallmentProfitReport).Name, owner)) return null;
                        return new FrmInstallmentProfitReport();

                    case ConstNavigationNames.ReplenishmentPlanner:
                        if (!PermissionUI.EnsureCanView(nameof(FrmReplenishmentPlanner), owner)) return null;
                        return new FrmReplenishmentPlanner();

                    case ConstNavigationNames.ImportOrderTracking:
                        if (!PermissionUI.EnsureCanView(nameof(FrmImportOrderTracking), owner)) return null;
                        return new FrmImportOrderTracking();

                    case ConstNavigationNames.ItemReplenishmentProfile:
                        if (!PermissionUI.EnsureCanView(nameof(FrmItemReplenishmentProfile), owner)) return null;
                        return new FrmItemReplenishmentProfile();

                    case ConstNavigationNames.ReplenishmentReports:
                        if (!PermissionUI.EnsureCanView(nameof(FrmReplenishmentReports), owner)) return null;
                        return new FrmReplenishmentReports();

                    case ConstNavigationNames.ProjectRevenue:
                        if (!PermissionUI.EnsureCanView(typeof(FrmProjectRevenue).Name, owner)) return null;
                        return new FrmProjectRevenue();

                    case ConstNavigationNames.ProjectsHub:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectFileWpfHost), owner)) return null;
                        return new FrmProjectFileWpfHost();

                    case ConstNavigationNames.FinancialPackage:
                        if (!PermissionUI.EnsureCanView(typeof(FrmFinancialPackage).Name, owner)) return null;
                        return new FrmFinancialPackage();

                    case ConstNavigationNames.FiscalYears:
                        if (!PermissionUI.EnsureCanView(typeof(FrmFiscalYears).Name, owner)) return null;
                        return new FrmFiscalYearsWpf();

                    case ConstNavigationNames.InvoiceReview:
                        if (!PermissionUI.EnsureCanView(nameof(FrmInvoiceReviewWpfHost), owner)) return null;
                        return new FrmInvoiceReviewWpfHost();

                    case ConstNavigationNames.InvoiceReviewUnpaid:
                    {
                        if (!PermissionUI.EnsureCanView(nameof(FrmInvoiceReviewWpfHost), owner)) return null;
                        var review = new FrmInvoiceReviewWpfHost();
                        // The paid-status filter is set on the new host before it is returned, so
                        // it is in place when the caller first shows the screen. Apart from this,
                        // the case is the same as InvoiceReview, with the same permission key.
                        review.SetInitialPaidStatusFilter(3);
                        return review;
                    }

                    case ConstNavigationNames.Installments:
                        // The installments screen reuses the invoice-review permission key. Its
                        // sector condition was already checked in the InstallmentSectorRoutes
                        // branch of EnsureSectorAllowed.
                        if (!PermissionUI.EnsureCanView(nameof(FrmInvoiceReviewWpfHost), owner)) return null;
                        return new FrmInstallmentsWpfHost();

                    case ConstNavigationNames.DiscountPlans:
                        // The discount-plans and mobile-gateway screens both check the
                        // FrmSystemSettingsWpf key, so anyone allowed to view system settings can
                        // open them.
                        if (!PermissionUI.EnsureCanView(nameof(FrmSystemSettingsWpf), owner)) return null;
                        return new FrmDiscountPlansWpfHost();

                    case ConstNavigationNames.InvoiceServicePro:
                        // All invoice screens go through OpenInvoice, which checks one shared
                        // FrmInvoicePro permission. The cases differ only in the invoice type and
                        // offer constants passed in, so a grant for that key opens every invoice
                        // kind.
                        return OpenInvoice(owner, DaqiqInvoiceTypes.Service, DaqiqInvoiceTypes.NoOffer);

                    case ConstNavigationNames.InvoicePriceOfferSale:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.Sales, DaqiqInvoiceTypes.SaleOffer);

                    case ConstNavigationNames.InvoiceSalesPro:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.Sales, DaqiqInvoiceTypes.NoOffer);

                    case ConstNavigationNames.InvoiceSalesReturn:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.SalesReturn, DaqiqInvoiceTypes.NoOffer);

                    case ConstNavigationNames.InvoicePriceOffer:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.Purchase, DaqiqInvoiceTypes.PurchaseOffer);

                    case ConstNavigationNames.InvoicePurchasePro:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.Purchase, DaqiqInvoiceTypes.NoOffer);

                    case ConstNavigationNames.InvoicePurchaseReturn:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.PurchaseReturn, DaqiqInvoiceTypes.NoOffer);

                    case ConstNavigationNames.InvoiceDamaged:
                        return OpenInvoice(owner, DaqiqInvoiceTypes.Damaged, DaqiqInvoiceTypes.NoOffer);

                    case ConstNavigationNames.POSTerminal:
                        if (!PermissionUI.EnsureCanView(typeof(FrmInvoicePos).Name, owner)) return null;
                        return new FrmInvoicePos();

                    case ConstNavigationNames.POSSessions:
                        if (!PermissionUI.EnsureCanView(typeof(FrmPosShiftCenter).Name, owner)) return null;
                        return new FrmPosShiftCenter();

                    case ConstNavigationNames.POSTerminals:
                        if (!PermissionUI.EnsureCanView(nameof(FrmPosTerminalsWpfHost), owner)) return null;
                        return new FrmPosTerminalsWpfHost();

                    case ConstNavigationNames.PrepOrders:
                        if (!PermissionUI.EnsureCanView(nameof(FrmPrepOrdersWpfHost), owner)) return null;
                        return new FrmPrepOrdersWpfHost();

                    case ConstNavigationNames.Vouchers:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSanadWpfHost), owner)) return null;
                        return new FrmSanadWpfHost();

                    case ConstNavigationNames.QuickPaymentVoucher:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSanadQuickWpfHost), owner)) return null;
                        // The quick payment and quick receipt screens are the same host type. They
                        // differ only in the DefaultSanadType value set by the object initializer,
                        // which is in place before the caller shows the form.
                        return new FrmSanadQuickWpfHost { DefaultSanadType = 2 };

                    case ConstNavigationNames.QuickReceiptVoucher:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSanadQuickWpfHost), owner)) return null;
                        return new FrmSanadQuickWpfHost { DefaultSanadType = 1 };

                    case ConstNavigationNames.MultiVoucher:
                        if (!PermissionUI.EnsureCanView(nameof(FrmMultiVoucherWpfHost), owner)) return null;
                        return new FrmMultiVoucherWpfHost();

                    case ConstNavigationNames.ExpenseEntry:
                        if (!PermissionUI.EnsureCanView(nameof(FrmExpenseEntryWpfHost), owner)) return null;
                        return new FrmExpenseEntryWpfHost();

                    case ConstNavigationNames.RevenueEntry:
                        if (!PermissionUI.EnsureCanView(nameof(FrmRevenueEntryWpfHost), owner)) return null;
                        return new FrmRevenueEntryWpfHost();

                    case ConstNavigationNames.JournalEntries:
                        if (!PermissionUI.EnsureCanView(nameof(FrmRegsWpfHost), owner)) return null;
                        return new FrmRegsWpfHost();

                    case ConstNavigationNames.PendingJournalApproval:
                        if (!PermissionUI.EnsureCanView(typeof(FrmPendingJournalApproval).Name, owner)) return null;
                        return new FrmPendingJournalApproval();

                    case ConstNavigationNames.RegsAddQuick:
                        if (!PermissionUI.EnsureCanView(typeof(FrmRegsAddQuick).Name, owner)) return null;
                        return new FrmRegsAddQuick();

                    case ConstNavigationNames.TreeSheetJournal:
                        if (!PermissionUI.EnsureCanView(nameof(FrmTreeSheetJournalWpfHost), owner)) return null;
                        return new FrmTreeSheetJournalWpfHost();

                    case ConstNavigationNames.DashboardPlus:
                        if (!PermissionUI.EnsureCanView(typeof(FrmDashboardPlus).Name, owner)) return null;
                        return new FrmDashboardPlusWpfHost();

                    case ConstNavigationNames.ReportCenter:
                        return new FrmReportCenterWpfHost();

                    case ConstNavigationNames.KpiDashboard:
                        if (!PermissionUI.EnsureCanView(typeof(RptKPIsDashboard).Name, owner)) return null;
                        return new FrmKpiDashboardWpfHost();

                    case ConstNavigationNames.AccountStatement:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAccountStatementWpfHost), owner)) return null;
                        return new FrmAccountStatementWpfHost();

                    case ConstNavigationNames.CostCenterStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptCostCenterStatement).Name, owner)) return null;
                        return new FrmCostCenterStatementWpfHost();

                    case ConstNavigationNames.CostCenterTreeBalances:
                        if (!PermissionUI.EnsureCanView(nameof(FrmCostCenterTreeBalancesWpfHost), owner)) return null;
                        return new FrmCostCenterTreeBalancesWpfHost();

                    case ConstNavigationNames.ProjectStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptProjectStatement).Name, owner)) return null;
                        return new FrmProjectStatementWpfHost();

                    case ConstNavigationNames.ProjectPosition:
                        if (!PermissionUI.EnsureCanView(typeof(RptProjectPosition).Name, owner)) return null;
                        return new FrmProjectPositionWpfHost();

                    case ConstNavigationNames.ProjectWipBalances:
                        if (!PermissionUI.EnsureCanView(typeof(RptProjectWipBalances).Name, owner)) return null;
                        return new FrmProjectWipBalancesWpfHost();

                    case ConstNavigationNames.ProjectsCenter:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectsCenterWpfHost), owner)) return null;
                        return new FrmProjectsCenterWpfHost();

                    case ConstNavigationNames.ProjectDashboard:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectDashboardWpfHost), owner)) return null;
                        return new FrmProjectDashboardWpfHost();

                    case ConstNavigationNames.ProjectReports:
                        // The reports hub checks the projects-center key, not a key of its own.
                        // Access to the projects center therefore also opens the project reports
                        // hub.
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectsCenterWpfHost), owner)) return null;
                        return new FrmProjectReportsHubWpfHost();

                    case ConstNavigationNames.ProjectCostBreakdown:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectCostByKindWpfHost), owner)) return null;
                        return new FrmProjectCostByKindWpfHost();

                    case ConstNavigationNames.ProjectBudgetVsActual:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectBudgetVsActualWpfHost), owner)) return null;
                        return new FrmProjectBudgetVsActualWpfHost();

                    case ConstNavigationNames.ProjectsBacklog:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectsBacklogWpfHost), owner)) return null;
                        return new FrmProjectsBacklogWpfHost();

                    case ConstNavigationNames.ProjectsAttention:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectsAttentionWpfHost), owner)) return null;
                        return new FrmProjectsAttentionWpfHost();

                    case ConstNavigationNames.ProjectExpenseBreakdown:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectSpendBreakdownWpfHost), owner)) return null;
                        return new FrmProjectSpendBreakdownWpfHost();

                    case ConstNavigationNames.ProjectItemsConsumed:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectItemsConsumedWpfHost), owner)) return null;
                        return new FrmProjectItemsConsumedWpfHost();

                    case ConstNavigationNames.ProjectClientStatement:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectClientStatementWpfHost), owner)) return null;
                        return new FrmProjectClientStatementWpfHost();

                    case ConstNavigationNames.BalancesCenter:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAccountBalancesWpfHost), owner)) return null;
                        return new FrmAccountBalancesWpfHost();

                    case ConstNavigationNames.CashAccountStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptKashefHisabNaqdyq).Name, owner)) return null;
                        return new FrmCashAccountStatementWpfHost();

                    case ConstNavigationNames.JournalBook:
                        if (!PermissionUI.EnsureCanView(typeof(RptKashefRegs).Name, owner)) return null;
                        return new FrmJournalBookWpfHost();

                    case ConstNavigationNames.GeneralLedger:
                        if (!PermissionUI.EnsureCanView(typeof(RptGeneralLedger).Name, owner)) return null;
                        return new FrmGeneralLedgerWpfHost();

                    case ConstNavigationNames.CashReconciliation:
                        if (!PermissionUI.EnsureCanView(typeof(RptDailyReconcile).Name, owner)) return null;
                        return new FrmCashReconciliationWpfHost();

                    case ConstNavigationNames.ReceivablesDue:
                        if (!PermissionUI.EnsureCanView(typeof(RptReceivablesDue).Name, owner)) return null;
                        return new FrmReceivablesDueWpfHost();

                    case ConstNavigationNames.TrialBalance:
                        if (!PermissionUI.EnsureCanView(typeof(RptKashefMizanMorajaa).Name, owner)) return null;
                        return new FrmTrialBalanceWpfHost();

                    case ConstNavigationNames.IncomeStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptComprehensiveIncomeComparison).Name, owner)) return null;
                        return new FrmIncomeStatementComprehensiveWpfHost();

                    case ConstNavigationNames.IncomeStatementSummary:
                        if (!PermissionUI.EnsureCanView(typeof(RptComprehensiveIncomeComparison).Name, owner)) return null;
                        return new FrmIncomeStatementSummaryWpfHost();

                    case ConstNavigationNames.DisclosureCatalog:
                        if (!PermissionUI.EnsureCanView(typeof(FrmDisclosureCatalog).Name, owner)) return null;
                        return new FrmDisclosureCatalogWpfHost();

                    case ConstNavigationNames.BalanceSheet:
                        if (!PermissionUI.EnsureCanView(typeof(RptBalanceSheetComparison).Name, owner)) return null;
                        return new FrmBalanceSheetWpfHost();

                    case ConstNavigationNames.BalanceSheetInterim:
                        if (!PermissionUI.EnsureCanView(typeof(RptBalanceSheetComparison).Name, owner)) return null;
                        return new FrmBalanceSheetInterimWpfHost();

                    case ConstNavigationNames.EquityChangesStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptEquityChangesComparison).Name, owner)) return null;
                        return new FrmEquityChangesWpfHost();

                    case ConstNavigationNames.CashFlowStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptCashFlowComparison).Name, owner)) return null;
                        return new FrmCashFlowWpfHost();

                    case ConstNavigationNames.CashFlowReview:
                        if (!PermissionUI.EnsureCanView(typeof(FrmCashFlowReview).Name, owner)) return null;
                        return new FrmCashFlowReviewWpfHost();

                    case ConstNavigationNames.CashFlowRules:
                        if (!PermissionUI.EnsureCanView(nameof(FrmCashFlowRulesWpfHost), owner)) return null;
                        return new FrmCashFlowRulesWpfHost();

                    case ConstNavigationNames.InventoryLedger:
                        if (!PermissionUI.EnsureCanView(typeof(RptInventoryLedger).Name, owner)) return null;
                        return new FrmInventoryLedgerWpfHost();

                    case ConstNavigationNames.CompanyCostStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptCompanyCost).Name, owner)) return null;
                        return new FrmCompanyCostWpfHost();

                    case ConstNavigationNames.ReceivablesAging:
                        if (!PermissionUI.EnsureCanView(typeof(RptKashefAamarAlDeoun).Name, owner)) return null;
                        return new FrmReceivablesAgingWpfHost();

                    case ConstNavigationNames.PayablesAging:
                        if (!PermissionUI.EnsureCanView(typeof(RptAPAging).Name, owner)) return null;
                        return new FrmPayablesAgingWpfHost();

                    case ConstNavigationNames.SystemLog:
                        if (!PermissionUI.EnsureCanView(typeof(FrmSystemLogViewer).Name, owner)) return null;
                        return new FrmSystemLogWpfHost();

                    case ConstNavigationNames.InvoicesRegister:
                        if (!PermissionUI.EnsureCanView(typeof(RptOpsInvoicesRegister).Name, owner)) return null;
                        return new FrmInvoicesRegisterWpfHost();

                    case ConstNavigationNames.SalesStatement:
                        if (!PermissionUI.EnsureCanView(typeof(RptOpsSalesStatement).Name, owner)) return null;
                        return new FrmSalesStatementWpfHost();

                    case ConstNavigationNames.SalesAnalytics:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSalesAnalyticsWpf), owner)) return null;
                        return new FrmSalesAnalyticsWpf();

                    case ConstNavigationNames.CashVouchersReport:
                        if (!PermissionUI.EnsureCanView(typeof(RptOpsCashVouchers).Name, owner)) return null;
                        return new FrmCashVouchersWpfHost();

                    case ConstNavigationNames.InvoicesByUser:
                        if (!PermissionUI.EnsureCanView(typeof(RptOpsInvoicesByUser).Name, owner)) return null;
                        return new FrmInvoicesByUserWpfHost();

                    case ConstNavigationNames.CashVsCredit:
                        if (!PermissionUI.EnsureCanView(typeof(RptCashVsCreditSummary).Name, owner)) return null;
                        return new FrmCashVsCreditWpfHost();

                    case ConstNavigationNames.RevenueExpenseSummary:
                        if (!PermissionUI.EnsureCanView(typeof(RptRevenueExpenseSummary).Name, owner)) return null;
                        return new FrmRevenueExpenseSummaryWpfHost();

                    case ConstNavigationNames.SalesByCustomer:
                        if (!PermissionUI.EnsureCanView(typeof(RptSalesByCustomer).Name, owner)) return null;
                        return new FrmSalesByCustomerWpfHost();

                    case ConstNavigationNames.PurchasesBySupplier:
                        if (!PermissionUI.EnsureCanView(typeof(RptPurchasesBySupplier).Name, owner)) return null;
                        return new FrmPurchasesBySupplierWpfHost();

                    case ConstNavigationNames.SalesForecast:
                        if (!PermissionUI.EnsureCanView(typeof(RptOpsSalesForecast).Name, owner)) return null;
                        return new FrmSalesForecastWpfHost();

                    case ConstNavigationNames.StockOnHand:
                        if (!PermissionUI.EnsureCanView(typeof(RptInventoryStockOnHand).Name, owner)) return null;
                        return new FrmInventoryStockOnHandWpfHost();

                    case ConstNavigationNames.ItemMovement:
                        if (!PermissionUI.EnsureCanView(typeof(RptInventoryStockTransaction).Name, owner)) return null;
                        return new FrmItemMovementWpfHost();

                    case ConstNavigationNames.InventoryInsights:
                        if (!PermissionUI.EnsureCanView(typeof(RptInventoryInsights).Name, owner)) return null;
                        return new FrmInventoryInsightsWpfHost();

                    case ConstNavigationNames.InventoryByStoreSummary:
                        if (!PermissionUI.EnsureCanView(typeof(RptInventoryByStoreSummary).Name, owner)) return null;
                        return new FrmInventoryByStoreSummaryWpfHost();

                    case ConstNavigationNames.ExpiryBatches:
                        // OpenWpfNav checks permission under the host's own type name,
                        // FrmItemExpiryBatchesWpfHost, and builds it with its parameterless
                        // constructor. The expiry-batch sector gate has already run in
                        // EnsureSectorAllowed.
                        return OpenWpfNav<FrmItemExpiryBatchesWpfHost>(owner);

                    case ConstNavigationNames.CurrenciesList:
                        if (!PermissionUI.EnsureCanView(typeof(FrmCurrencies).Name, owner)) return null;
                        return new FrmCurrenciesWpf();

                    case ConstNavigationNames.CurrencyRevaluation:
                        if (!PermissionUI.EnsureCanView(typeof(FrmCurrencyRevaluation).Name, owner)) return null;
                        return new FrmCurrencyRevaluationWpf();

                    case ConstNavigationNames.ExchangeRates:
                        if (!PermissionUI.EnsureCanView(typeof(FrmExchangeRates).Name, owner)) return null;
                        return new FrmExchangeRatesWpf();

                    case ConstNavigationNames.FiscalYearsManage:
                        if (!PermissionUI.EnsureCanView(typeof(FrmFiscalYears).Name, owner)) return null;
                        return new FrmFiscalYearsWpf();

                    case ConstNavigationNames.AiAssistant:
                        if (!PermissionUI.EnsureCanView(typeof(FrmAiChat).Name, owner)) return null;
                        return new FrmAiChat();

                    case ConstNavigationNames.Shortcuts:
                        if (!PermissionUI.EnsureCanView(nameof(FrmShortcutsGuideWpfHost), owner)) return null;
                        return new FrmShortcutsGuideWpfHost();

                    case ConstNavigationNames.SupportCenter:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSupportCenter), owner)) return null;
                        return new FrmSupportCenter();

                    case ConstNavigationNames.FirstRunWizard:
                        if (!PermissionUI.EnsureCanView(nameof(FrmFirstRunWizardWpfHost), owner)) return null;
                        // A developer code is asked for only when the initial setup is locked and
                        // the current session is not already unlocked. The && chain
                        // short-circuits, so the prompt never appears in the other cases.
                        if (DaqiqFirstRunService.IsInitialSetupLocked
                            && !DaqiqDeveloperGate.IsSessionUnlocked
                            && !FrmDeveloperCodePrompt.Require(owner))
                            return null;
                        return new FrmFirstRunWizardWpfHost();

                    case ConstNavigationNames.CentralUsers:
                        if (!PermissionUI.EnsureCanView(nameof(FrmCentralUsersWpfHost), owner)) return null;
                        return new FrmCentralUsersWpfHost();

                    case ConstNavigationNames.AccountSessions:
                        if (!PermissionUI.EnsureCanView(nameof(FrmUserSessionsWpfHost), owner)) return null;
                        return new FrmUserSessionsWpfHost();

                    case ConstNavigationNames.DatabaseBackupRestore:
                    case ConstNavigationNames.BackupManager:
                    case ConstNavigationNames.BackupRestore:
                        // The three backup names share one case. Each must pass the
                        // FrmDatabaseBackupRestoreCenter view permission and then
                        // InternalToolGuard under the same type name.
                        if (!PermissionUI.EnsureCanView(typeof(FrmDatabaseBackupRestoreCenter).Name, owner)) return null;
                        if (!InternalToolGuard.EnsureAllowed(owner, ClsMain.Instance, typeof(FrmDatabaseBackupRestoreCenter).Name))
                            return null;
                        return new FrmDatabaseBackupRestoreCenter();

                    case ConstNavigationNames.DatabaseMaintenance:
                        // Maintenance, migrations and the debit/credit verifier ask for the
                        // developer code first and run the internal tool guard second. A user
                        // without the code never reaches the guard.
                        if (!FrmDeveloperCodePrompt.Require(owner)) return null;
                        if (!InternalToolGuard.EnsureAllowed(owner, ClsMain.Instance, typeof(FrmDatabaseMaintenanceCenter).Name))
                            return null;
                        return new FrmDatabaseMaintenanceCenter();

                    case ConstNavigationNames.DbMigrations:
                        if (!FrmDeveloperCodePrompt.Require(owner)) return null;
                        if (!InternalToolGuard.EnsureAllowed(owner, ClsMain.Instance, typeof(FrmDbMigrations).Name))
                            return null;
                        return new FrmDbMigrations();

                    case ConstNavigationNames.AccountingDebitCreditVerify:
                        if (!FrmDeveloperCodePrompt.Require(owner)) return null;
                        if (!InternalToolGuard.EnsureAllowed(owner, ClsMain.Instance, typeof(FrmInvoiceAccountingTestSuite).Name))
                            return null;
                        return new FrmInvoiceAccountingTestSuite();

                    case ConstNavigationNames.SqlConsole:
                        if (!FrmDeveloperCodePrompt.Require(owner)) return null;
                        // The SQL console also asks for the developer code first, but then checks
                        // an ordinary view permission instead of InternalToolGuard.
                        if (!PermissionUI.EnsureCanView(typeof(FrmSqlConsole).Name, owner)) return null;
                        return new FrmSqlConsole();

                    case ConstNavigationNames.SystemSettings:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSystemSettingsWpf), owner)) return null;
                        return new FrmSystemSettingsWpf();

                    case ConstNavigationNames.AppPrintStyleSettings:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSystemPrintAppearanceSettings), owner)) return null;
                        return new FrmSystemPrintAppearanceSettings();

                    case ConstNavigationNames.SystemInvPrint:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSettingInvoice), owner)) return null;
                        return new FrmSettingInvoice();

                    case ConstNavigationNames.MobileGateway:
                        if (!PermissionUI.EnsureCanView(nameof(FrmSystemSettingsWpf), owner)) return null;
                        return new FrmMobileGatewayLinkWpfHost();
                }

                // Reached when a name cleared the redirect and the gates but matched no case. Null
                // goes back with no failureToken, so the caller sees a plain refusal.
                LogInvalidNavName(navName);
                return null;
            }
            catch (Exception ex)
            {
                // Validation-type exceptions are shown to the user as a warning and produce no
                // failureToken. The caller cannot tell this apart from a permission refusal.
                if (DaqiqErrorHandling.IsUserFacingValidation(ex))
                {
                    ShowUserFacingAlert(ex, owner);
                    return null;
                }
                // Any other exception is logged with a "CreateScreen." context built from the nav
                // name. A null name just gives "CreateScreen.", because string concatenation
                // treats null as empty. The returned text becomes the failure token.
                failureToken = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Ui, "CreateScreen." + navName, "NavigationRouter", null, "create_screen_failed");
                // If the logger returns nothing usable, a fixed Arabic "unexpected error" text is
                // used. This way failureToken is non-blank whenever an unexpected exception
                // happened.
                if (string.IsNullOrWhiteSpace(failureToken))
                    failureToken = "حدث خطأ غير متوقع.";
                return null;
            }
        }

        /// <summary>تشغيل إجراء</summary>
        public static bool TryRunAction(string navName, IWin32Window owner)
            => TryRunAction(navName, owner, out _);

        /// <summary>
        /// تشغيل إجراء بعد فحص إعدادات مساحة العمل والأقسام.
        /// </summary>
        public static bool TryRunAction(string navName, IWin32Window owner, out string failureToken)
        {
            // Null unless an unexpected exception is caught. Refusals and cancellations leave it
            // null.
            failureToken = null;
            try
            {
                // A refused gate still returns true. In this method, true means "handled": the
                // user has already seen the gate's message. False is kept for unknown names and
                // unexpected failures.
                if (!EnsureNavigationAllowed(navName, owner))
                    return true;

                if (!EnsureSectorAllowed(navName, owner))
                    return true;

                // Membership in ActionRoutes is not checked before this switch, so any name
                // reaching TryRunAction is tried against these cases. Like CreateScreenShell, the
                // match is case-sensitive.
                switch (navName)
                {
                    case ConstNavigationNames.PriceLabelBlue:
                        if (!PermissionUI.EnsureCanView(nameof(FrmPriceLabelBlue), owner)) return true;
                        // DaqiqScreenHostPolicy receives the nav name and a factory, not a built
                        // form, so the policy decides how and whether the form is created and
                        // hosted.
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new FrmPriceLabelBlue(), owner);
                        return true;

                    case ConstNavigationNames.NewClientAdd:
                        if (!PermissionUI.EnsureCanView(AddNewItems.NewClientAdd, owner)) return true;
                        // The quick-add dialog is shown modally and disposed by the using block
                        // when it closes. Its DialogResult is ignored. The client, doctor and
                        // supplier variants differ only in the numeric first argument and the
                        // catalog key passed in.
                        using (FrmAccountQuickAddNew frmAccountAdd = new FrmAccountQuickAddNew(172, RalveDor.Permission.AppFormsCatalog.HubCustomerAdd, string.Empty, true))
                        {
                            frmAccountAdd.ShowDialog(owner);
                        }

                        return true;

                    case ConstNavigationNames.NewMedicianAdd:
                        if (!PermissionUI.EnsureCanView(AddNewItems.NewMedicianAdd, owner)) return true;
                        using (FrmAccountQuickAddNew frmNewMedianAdd = new FrmAccountQuickAddNew(156, RalveDor.Permission.AppFormsCatalog.HubDoctorAdd, string.Empty, true))
                        {
                            frmNewMedianAdd.ShowDialog(owner);
                        }

                        return true;

                    case ConstNavigationNames.NewSuppliersAdd:
                        if (!PermissionUI.EnsureCanView(AddNewItems.NewSuppliersAdd, owner)) return true;
                        using (FrmAccountQuickAddNew frmAccountAdd = new FrmAccountQuickAddNew(19, RalveDor.Permission.AppFormsCatalog.HubSupplierAdd, string.Empty, true))
                        {
                            frmAccountAdd.ShowDialog(owner);
                        }

                        return true;

                    case ConstNavigationNames.NewEmployeeAdd:
                        if (!PermissionUI.EnsureCanView(AddNewItems.NewEmployeeAdd, owner)) return true;
                        // The employee variant is built through the ForCashBox factory instead of
                        // the numeric constructor, but it is shown and disposed the same way.
                        using (FrmAccountQuickAddNew frmNewEmployeeAdd = FrmAccountQuickAddNew.ForCashBox(string.Empty, true))
                        {
                            frmNewEmployeeAdd.ShowDialog(owner);
                        }

                        return true;

                    case ConstNavigationNames.NewProject:
                        if (!PermissionUI.EnsureCanView(nameof(FrmProjectFileWpfHost), owner)) return true;
                        // The new-project dialog returns an id. Only a positive id, meaning a
                        // project was created, leads to the hint about the project operations
                        // screen. Cancelling shows nothing.
                        var newProjectIdFromTaskBar = FrmProjectFileWpfHost.OpenNewProjectDialog(owner);
                        if (newProjectIdFromTaskBar > 0)
                            ClsMain.Instance.ShowAlert("لإدخال المدفوعات والمطالبات والمصروفات استخدم «عمليات المشروع» من شاشة المشروع.");
                        return true;

                    case ConstNavigationNames.ContractNew:
                        if (!ContractsModuleGate.EnsureEnabled(owner)) return true;
                        if (!PermissionUI.EnsureCanView(nameof(FrmContractsWpfHost), owner)) return true;
                        // The new contract editor waits on the same contracts module gate and
                        // contracts permission as the Contracts screen.
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new FrmContractEditorWpfHost(), owner);
                        return true;

                    case ConstNavigationNames.ProgressBillings:
                        if (!PermissionUI.EnsureCanView(nameof(ProgressBillingDialog), owner)) return true;
                        // Each project operation dialog checks permission under its own type name
                        // and is opened through the host policy with a factory. The same shape
                        // repeats through ProjectFinancialClose.
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new ProgressBillingDialog(0), owner);
                        return true;

                    case ConstNavigationNames.ProjectWages:
                        if (!PermissionUI.EnsureCanView(nameof(WagesDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new WagesDialog(0), owner);
                        return true;

                    case ConstNavigationNames.ProjectExpenseAdd:
                        if (!PermissionUI.EnsureCanView(nameof(ProjectExpenseDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new ProjectExpenseDialog(0), owner);
                        return true;

                    case ConstNavigationNames.SubcontractorBill:
                        if (!PermissionUI.EnsureCanView(nameof(SubcontractorBillDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new SubcontractorBillDialog(0), owner);
                        return true;

                    case ConstNavigationNames.ProjectAdvanceReceipt:
                        if (!PermissionUI.EnsureCanView(nameof(AdvanceReceiptDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new AdvanceReceiptDialog(0), owner);
                        return true;

                    case ConstNavigationNames.ProjectCollection:
                        if (!PermissionUI.EnsureCanView(nameof(ProjectCollectionDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new ProjectCollectionDialog(0), owner);
                        return true;

                    case ConstNavigationNames.ProjectCompletionWizard:
                        if (!PermissionUI.EnsureCanView(nameof(ProjectCompletionWizardDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new ProjectCompletionWizardDialog(), owner);
                        return true;

                    case ConstNavigationNames.ProjectFinancialClose:
                        if (!PermissionUI.EnsureCanView(nameof(ProjectFinancialCloseDialog), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new ProjectFinancialCloseDialog(), owner);
                        return true;

                    case ConstNavigationNames.DisclosurePpe:
                        // Every disclosure action hands a DisclosureCodes value to
                        // OpenDisclosureByCode. That method checks the shared disclosure-catalog
                        // permission and reports its own errors, so these cases only return true.
                        OpenDisclosureByCode(DisclosureCodes.Ppe, owner);
                        return true;

                    case ConstNavigationNames.DisclosureReceivables:
                        OpenDisclosureByCode(DisclosureCodes.Receivables, owner);
                        return true;

                    case ConstNavigationNames.DisclosureInventory:
                        OpenDisclosureByCode(DisclosureCodes.Inventory, owner);
                        return true;

                    case ConstNavigationNames.DisclosurePayables:
                        OpenDisclosureByCode(DisclosureCodes.Payables, owner);
                        return true;

                    case ConstNavigationNames.DisclosureEquity:
                        OpenDisclosureByCode(DisclosureCodes.Equity, owner);
                        return true;

                    case ConstNavigationNames.DisclosureCash:
                        OpenDisclosureByCode(DisclosureCodes.Cash, owner);
                        return true;

                    case ConstNavigationNames.DisclosureRevenue:
                        OpenDisclosureByCode(DisclosureCodes.Revenue, owner);
                        return true;

                    case ConstNavigationNames.DisclosureExpenses:
                        OpenDisclosureByCode(DisclosureCodes.Expenses, owner);
                        return true;

                    case ConstNavigationNames.DbSettings:
                        if (!PermissionUI.EnsureCanView(typeof(FrmDbSettings).Name, owner)) return true;
                        using (FrmDbSettings frmDbSettings = new FrmDbSettings())
                        {
                            // The app restarts only when the settings dialog closed with OK and
                            // the form asked for a restart. Cancelling, or OK without the flag,
                            // leaves the running session alone.
                            if (frmDbSettings.ShowDialog(owner) == DialogResult.OK && frmDbSettings.RestartRequested)
                                RestartApplication(owner);
                        }
                        return true;

                    case ConstNavigationNames.CreateDatabase:
                    case ConstNavigationNames.NewDatabase:
                    {
                        if (!PermissionUI.EnsureCanView(typeof(FrmCreateDatabase).Name, owner)) return true;
                        // If the config cannot be read, or its DatabaseProfiles section is null,
                        // the user gets the same "not licensed" message as when the license
                        // forbids multiple databases. Nothing more runs.
                        var config = AppConfigService.LoadSafe();
                        if (config?.DatabaseProfiles == null
                            || !global::App.LicenseManager2.IsMultiDatabaseAllowed(config.DatabaseProfiles.AllowMultiDatabase))
                        {
                            MessageBox.Show(DaqiqUiText.MultiDatabaseNotLicensed, DaqiqUiText.CreateDatabaseTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return true;
                        }
                        // A second gate on the number of databases. Hitting the limit shows an
                        // information box and ends the action as handled.
                        if (!AppConfigService.CanCreateDatabases(config))
                        {
                            MessageBox.Show(DaqiqUiText.DatabaseLimitReached, DaqiqUiText.CreateDatabaseTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return true;
                        }

                        string backupFolder;
                        // If resolving the local backup folder throws, the dialog gets an empty
                        // backup path instead of the whole action failing.
                        try
                        {
                            backupFolder = FrmDbSettings.ResolveLocalFilePath(DaqiqDbDefaults.LocalBackupFolder);
                        }
                        catch
                        {
                            backupFolder = string.Empty;
                        }

                        // GetDefaultProfile returns a tuple whose second item is the profile,
                        // which may be null when none is configured.
                        var profile = AppConfigService.GetDefaultProfile(config).Item2;
                        string adminConnectionString;
                        if (profile == null)
                        {
                            // With no profile, an admin connection is built from the
                            // DaqiqDbDefaults server, root user, system database and character
                            // set. It uses the standard MySQL port 3306 and an empty password.
                            var builder = new MySqlConnectionStringBuilder
                            {
                                Server = DaqiqDbDefaults.Server,
                                Port = 3306u,
                                UserID = DaqiqDbDefaults.RootUser,
                                Password = string.Empty,
                                Database = DaqiqDbDefaults.SystemDatabase,
                                CharacterSet = DaqiqDbDefaults.CharacterSet
                            };
                            adminConnectionString = builder.ConnectionString;
                        }
                        else
                        {
                            adminConnectionString = profile.ToAdminConnectionString();
                        }

                        // The admin user is the profile's trimmed UserID unless it is blank,
                        // missing or equal to the root user, ignoring case. In those cases the
                        // service user is used. Example: a profile whose UserID matches RootUser
                        // ends up with ServiceUser.
                        string adminUser = !string.Equals(profile?.UserID, DaqiqDbDefaults.RootUser, StringComparison.OrdinalIgnoreCase)
                                           && !string.IsNullOrWhiteSpace(profile?.UserID)
                            ? profile.UserID.Trim()
                            : DaqiqDbDefaults.ServiceUser;
                        // The profile password goes along only when the chosen admin user is not
                        // the service user. A null profile password becomes an empty string. For
                        // the service user, the fixed literal shown is passed.
                        string adminPassword = !string.Equals(adminUser, DaqiqDbDefaults.ServiceUser, StringComparison.OrdinalIgnoreCase)
                            ? profile?.Password ?? string.Empty
                            : "<service-user-password>";
                        // The signed-in user name is trimmed and becomes empty when unset, so the
                        // create dialog never receives null.
                        string currentUser = (global::App.AppSettings2.Default.CurrUserName ?? string.Empty).Trim();

                        using (FrmCreateDatabase frmCreate = new FrmCreateDatabase(adminConnectionString, backupFolder, adminUser, adminPassword, currentUser))
                        {
                            if (frmCreate.ShowDialog(owner) == DialogResult.OK)
                            {
                                // An existing database picked in the dialog wins. Otherwise the
                                // newly created one is opened only if the user ticked
                                // OpenImmediately. If neither applies, dbToOpen is null.
                                string dbToOpen = !string.IsNullOrWhiteSpace(frmCreate.SelectedExistingDbName)
                                    ? frmCreate.SelectedExistingDbName
                                    : frmCreate.OpenImmediately ? frmCreate.CreatedDbName : null;
                                if (!string.IsNullOrWhiteSpace(dbToOpen))
                                {
                                    // Opening a database means restarting into that company, so
                                    // nothing more runs in this branch.
                                    FrmCompanyPortfolio.RestartIntoCompany(dbToOpen, null);
                                    return true;
                                }
                            }
                        }
                        // A cancelled dialog, or OK with nothing to open, still counts as handled.
                        return true;
                    }

                    case ConstNavigationNames.ReportGuide:
                        if (!PermissionUI.EnsureCanView(nameof(FrmReportGuide), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new FrmReportGuide(), owner);
                        return true;

                    case ConstNavigationNames.AppGuideTutorial:
                        if (!PermissionUI.EnsureCanView(nameof(FrmAppGuide), owner)) return true;
                        DaqiqScreenHostPolicy.OpenByPolicy(navName, () => new FrmAppGuide(), owner);
                        return true;

                    case ConstNavigationNames.InitialSetup:
                    {
                        // The first-run status is read once. It feeds both the blocking check and
                        // the initialize dialog, so the two see the same readiness value.
                        bool wizardDemoReady = DaqiqFirstRunService.GetStatus().Completed;
                        // A non-null reason stops the action before any prompt. The reason text is
                        // shown as a warning.
                        string blockReason = DaqiqDemoCleanupService.GetInitializationBlockReason(false, wizardDemoReady);
                        if (blockReason != null)
                        {
                            ShowUserFacingAlert(blockReason, owner);
                            return true;
                        }
                        // A developer code is asked for unless the session is already unlocked.
                        // Declining stops the action.
                        if (!DaqiqDeveloperGate.IsSessionUnlocked && !FrmDeveloperCodePrompt.Require(owner))
                            return true;
                        // Initialization requires the CanDelete right on FrmDbInitialize, not a
                        // view right. PermissionUI.EnsureAllowed shows the refusal when the
                        // predicate fails.
                        if (!PermissionUI.EnsureAllowed(
                                PermissionService.For(nameof(FrmDbInitialize)),
                                (PermissionRecord r) => r.CanDelete,
                                null,
                                DaqiqUiText.InitializeDatabaseAction,
                                null,
                                owner,
                                null))
                            return true;
                        // A supervisor PIN is the last gate before the confirmation, so three
                        // separate checks stand between the menu and the destructive dialog.
                        if (!FrmSupervisorPin.Require("حماية الشركات النشطة", owner))
                            return true;
                        // The confirmation warns that active sessions on the selected companies
                        // will be ended. Anything but Yes stops the action.
                        if (MessageBox.Show(
                                "سيُنهى هذا الإجراء جميع جلسات الدخول النشطة على الشركات المحدّدة، ثمّ يفتح تبويب الشركات.",
                                DaqiqUiText.ConfirmContinue,
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            return true;
                        }
                        // The stored DbPath and the readiness value read earlier go to the
                        // initialize dialog. A restart follows only on OK with RestartAfterFinish
                        // set.
                        using (FrmDbInitialize frmInitialize = new FrmDbInitialize(global::App.AppSettingsStore.Default.DbPath, wizardDemoReady))
                        {
                            if (frmInitialize.ShowDialog(owner) == DialogResult.OK && frmInitialize.RestartAfterFinish)
                                RestartApplication(owner);
                        }
                        return true;
                    }

                    case ConstNavigationNames.Logout:
                        // Logout restarts the application with no confirmation and no permission
                        // check in this case.
                        RestartApplication(owner);
                        return true;

                    case ConstNavigationNames.ReorderPurchaseInvoice:
                        // The reorder service builds and opens the purchase invoice itself; this
                        // case only routes to it.
                        ReorderPurchaseInvoiceService.GenerateAndOpenPurchaseInvoice(owner);
                        return true;

                    case ConstNavigationNames.RestartProgram:
                        // Unlike Logout, the restart action checks a permission key and asks for
                        // confirmation before calling RestartApplication.
                        if (!PermissionUI.EnsureCanView(AddNewItems.RestartProgram, owner))
                        {
                            return true;
                        }

                        if (MessageBox.Show(owner, DaqiqUiText.ConfirmRestartApplication, DaqiqUiText.ApplicationRestartTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        {
                            return true;
                        }

                        RestartApplication(owner);
                        return true;
                }

                // Only names that match no case reach this point. It is the one false result apart
                // from unexpected exceptions.
                LogInvalidActionName(navName);
                return false;
            }
            catch (Exception ex)
            {
                // Validation-type exceptions are shown as a warning and count as handled (true),
                // matching how the gates report refusals.
                if (DaqiqErrorHandling.IsUserFacingValidation(ex))
                {
                    ShowUserFacingAlert(ex, owner);
                    return true;
                }

                // Other exceptions are logged and return false. Unlike CreateScreenShell, there is
                // no fallback text, so the token is whatever the logger returned, which may be
                // blank.
                failureToken = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Ui, $"TryRunAction.{navName}", "NavigationRouter", null, "run_action_failed");
                return false;
            }
        }

        /// <summary>
        /// Gates the factory and concrete screens. A name whose sector key is hidden and whose text
        /// contains the concrete, vehicle or workshop keyword is refused with a message. Every
        /// other name goes on to the client-management archive check.
        /// </summary>
        private static bool EnsureFactoryOperationsSectorAllowed(string navName, IWin32Window owner)
        {
            // A blank name skips the keyword test and goes straight to the client-management
            // check.
            if (!string.IsNullOrWhiteSpace(navName)
                && !DaqiqBusinessTypeService.IsSectorKeyVisible(navName))
            {
                // The keyword match is a case-insensitive substring search on the nav name. A
                // hidden key without any of the three keywords is not refused here and falls
                // through to the archive gate.
                if (navName.IndexOf(DaqiqSectorKeywords.Concrete, StringComparison.OrdinalIgnoreCase) >= 0
                    || navName.IndexOf(DaqiqSectorKeywords.Vehicle, StringComparison.OrdinalIgnoreCase) >= 0
                    || navName.IndexOf(DaqiqSectorKeywords.Workshop, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    MessageBox.Show(
                        owner,
                        DaqiqUiText.FactoryOperationsInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate,
                        DaqiqUiText.FactoryOperations,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return false;
                }
            }
            // Both the visible case and the hidden-without-keyword case end up at the
            // client-management sector gate, which makes the final decision.
            return EnsureClientManagementAllowed(navName, owner);
        }

        private static bool EnsureClientManagementAllowed(string navName, IWin32Window owner)
        {
            // The archive service returns one of three states for the client-management sector and
            // this nav name.
            DaqiqSectorAccess access =
                DaqiqSectorArchive.GetAccess(
                    RalveDor.Permission.AppFormsCatalog.SectorClientManagement,
                    navName);
            if (access == DaqiqSectorAccess.Normal)
                return true;
            // An archived sector is not a refusal. The notice built for this sector and name is
            // shown, and the screen opens anyway.
            if (access == DaqiqSectorAccess.Archive)
            {
                MessageBox.Show(
                    owner,
                    DaqiqSectorArchive.BuildArchiveNotice(
                        RalveDor.Permission.AppFormsCatalog.SectorClientManagement,
                        navName),
                    DaqiqUiText.ArchiveTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return true;
            }

            // Any state other than Normal or Archive refuses, with the inactive message.
            MessageBox.Show(
                owner,
                DaqiqUiText.ClientManagementInactive,
                DaqiqUiText.ViewInactiveTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        private static bool EnsureFactoryItemsSectorAllowed(string navName, IWin32Window owner)
        {
            // Contracting setups bypass the factory gate completely. Either visible projects and
            // contracts or a selected contracting business type is enough.
            if (ContractsModuleGate.IsProjectsAndContractsVisible()
                || DaqiqBusinessTypeService.IsSelected(DaqiqBusinessType.Contracting))
                return true;
            return EnsureFactoryOperationsSectorAllowed(navName, owner);
        }

        /// <summary>
        /// Generic helper: checks view permission under the form type's own name and builds it with
        /// new(). Adding a screen through it ties the permission key to the class name.
        /// </summary>
        private static Form OpenWpfNav<TForm>(IWin32Window owner) where TForm : Form, new()
        {
            if (!PermissionUI.EnsureCanView(typeof(TForm).Name, owner))
                return null;
            return new TForm();
        }

        /// <summary>
        /// Same as the parameterless overload, except the form comes from the given factory, for
        /// forms whose constructor takes arguments.
        /// </summary>
        private static Form OpenWpfNav<TForm>(IWin32Window owner, Func<TForm> factory) where TForm : Form
        {
            if (!PermissionUI.EnsureCanView(typeof(TForm).Name, owner))
                return null;
            return factory();
        }

        private static Form OpenInvoice(IWin32Window owner, string invType, string offerSale)
        {
            // Every invoice kind checks the single FrmInvoicePro key. A separate permission per
            // invoice type would need a different key here.
            if (!PermissionUI.EnsureCanView(typeof(FrmInvoicePro).Name, owner))
                return null;
            // The type and offer values go both to the constructor and to the InvType and
            // InvOfferSale properties through the initializer. The properties are assigned after
            // the constructor runs, so they hold the passed values when the form is returned.
            return new FrmInvoicePro(invType, offerSale) { InvType = invType, InvOfferSale = offerSale };
        }

        private static void OpenDisclosureByCode(string disclosureCode, IWin32Window owner)
        {
            try
            {
                // The disclosure-catalog report key controls every disclosure action, whatever the
                // code.
                if (!PermissionUI.EnsureCanView(RalveDor.Permission.AppFormsCatalog.ReportDisclosureCatalog, owner))
                    return;

                // An unknown code shows a validation alert instead of throwing, and the method
                // stops.
                DisclosureDefinition definition = DisclosureCatalogHelper.GetByCode(disclosureCode);
                if (definition == null)
                {
                    ClsMain.Instance.ShowValidationAlert(DaqiqUiText.DisclosureNotLinkedFromCatalog);
                    return;
                }

                // The active fiscal year comes from user settings. Zero or a negative value means
                // none is selected, which gets its own alert.
                int activeFiscalYearId = global::App.AppSettings2.Default.ActiveFiscalYearID;
                if (activeFiscalYearId <= 0)
                {
                    ClsMain.Instance.ShowValidationAlert(DaqiqUiText.SelectActiveFiscalYear);
                    return;
                }

                // The comparison year is the one whose end date comes just before the active
                // year's. It is null when there is no earlier year.
                int? comparisonFiscalYearId = GetPreviousFiscalYearId(activeFiscalYearId);
                DateTime? fyStartDate = GetFiscalYearStartDate(activeFiscalYearId);

                // The active year's start date is used as the as-of date. If it cannot be found,
                // today is used instead.
                DateTime currentAsOfDate = fyStartDate?.Date ?? DateTime.Now.Date;
                // The comparison as-of date is null when there is no previous year or its start
                // date is missing. Otherwise it is that year's start date.
                DateTime? previousAsOfDate = comparisonFiscalYearId.HasValue ? GetFiscalYearStartDate(comparisonFiscalYearId.Value)?.Date : null;
                // Both dates are capped at today. A fiscal year whose start lies in the future is
                // reported as of today, not as of that later start.
                if (currentAsOfDate > DateTime.Now.Date) currentAsOfDate = DateTime.Now.Date;
                if (previousAsOfDate.HasValue && previousAsOfDate.Value > DateTime.Now.Date) previousAsOfDate = DateTime.Now.Date;

                // The two aging kinds and the root comparison open through
                // DisclosureReportLauncher. Every other kind becomes a schedule drill-down, built
                // from the definition's code and display name, with the same years and dates.
                if (definition.Kind == DisclosureReportKind.AgingReceivables ||
                    definition.Kind == DisclosureReportKind.AgingPayables ||
                    definition.Kind == DisclosureReportKind.RootComparison)
                {
                    DisclosureReportLauncher.OpenDisclosure(
                        definition,
                        activeFiscalYearId,
                        comparisonFiscalYearId,
                        currentAsOfDate,
                        previousAsOfDate,
                        false,
                        owner);
                }
                else
                {
                    DrillDownService.Open(
                        new ScheduleDisclosureDrill(
                            definition.Code,
                            definition.DisplayName,
                            activeFiscalYearId,
                            comparisonFiscalYearId,
                            currentAsOfDate,
                            previousAsOfDate,
                            false,
                            0),
                        owner);
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening is logged with the disclosure code in the context and
                // shown as a generic report error. Nothing reaches the action switch.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "OpenDisclosureCatalogByCode:" + (disclosureCode ?? string.Empty), "NavigationRouter", null, "open_disclosure_failed");
                ClsMain.Instance.ShowErrorAlert(DaqiqUiText.UnexpectedReportError);
            }
        }

        private static DateTime? GetFiscalYearStartDate(int fiscalYearId)
        {
            // Reads StartDate from the REGs row whose AccountID equals the fiscal year id, with a
            // typed Int32 parameter.
            object raw = _db.ExecuteScalar("SELECT StartDate FROM REGs WHERE (AccountID = @id)",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = fiscalYearId });

            // A missing row or a NULL column gives null. Otherwise the value is converted and cut
            // to its date part.
            return raw == null || raw == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(raw).Date;
        }

        private static int? GetPreviousFiscalYearId(int currentFiscalYearId)
        {
            // All REGs rows with Sanadat = 1 are loaded into memory; the previous year is then
            // chosen in LINQ, not in SQL.
            DataTable table = new DataTable();
            _db.GetData("SELECT AccountID, StartDate, EndDate FROM REGs WHERE (Sanadat = 1) ORDER BY EndDate DESC",
                null, table);

            // With no rows there is nothing to compare, so no comparison year.
            if (table.Rows.Count == 0)
            {
                return null;
            }

            // The current year must be among the loaded rows and must have an end date. Otherwise
            // there is no reference point and null is returned.
            DataRow current = table.AsEnumerable().FirstOrDefault(row => Convert.ToInt32(row["AccountID"]) == currentFiscalYearId);
            if (current == null || current["EndDate"] == DBNull.Value)
            {
                return null;
            }

            DateTime currentEnd = Convert.ToDateTime(current["EndDate"]).Date;
            // The winner is the row with the latest end date strictly before the current one.
            // Example: end dates E1 < E2 < E3 with E3 current gives E2's id. If the current year
            // has the earliest end date, the result is null. A row with the same end date as the
            // current year is never picked.
            DataRow previous = table.AsEnumerable()
                .Where(row => row["EndDate"] != DBNull.Value && Convert.ToDateTime(row["EndDate"]).Date < currentEnd)
                .OrderByDescending(row => Convert.ToDateTime(row["EndDate"]).Date)
                .FirstOrDefault();

            // The id comes from the chosen row's AccountID, or null when no earlier row exists.
            return previous == null ? (int?)null : Convert.ToInt32(previous["AccountID"]);
        }

        private static void ShowUserFacingAlert(Exception ex, IWin32Window owner)
        {
            // The exception is turned into friendly text by DaqiqErrorHandling before being shown
            // through the string overload.
            ShowUserFacingAlert(DaqiqErrorHandling.ToUserFriendlyMessage(ex, null, DaqiqErrorCategory.Ui), owner);
        }

        private static void ShowUserFacingAlert(string message, IWin32Window owner)
        {
            // All user-facing alerts in this class use one warning box, titled with the shared
            // Alert text and parented to owner.
            MessageBox.Show(owner, message, DaqiqUiText.Alert, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static void LogInvalidNavName(string navName)
        {
            // A warning is logged only for names that ScreenRoutes accepts but the case-sensitive
            // switch did not match. Examples are a listed name with no case, or one that differs
            // only in letter case. Names outside the set are dropped without a log.
            if (string.IsNullOrWhiteSpace(navName) || !ScreenRoutes.Contains(navName))
            {
                return;
            }

            DaqiqErrorHandling.LogWarning(
                "[NavigationRouter] invalid route name: " + navName,
                DaqiqErrorCategory.Ui,
                "ValidateRouteMap",
                null,
                "NavigationRouter",
                "invalid_nav_name");
        }

        private static void LogInvalidActionName(string navName)
        {
            // The same rule applies to actions: only names in ActionRoutes that matched no case
            // produce a warning.
            if (string.IsNullOrWhiteSpace(navName) || !ActionRoutes.Contains(navName))
            {
                return;
            }

            DaqiqErrorHandling.LogWarning(
                "[NavigationRouter] invalid action route: " + navName,
                DaqiqErrorCategory.Ui,
                "ValidateActionMap",
                null,
                "NavigationRouter",
                "invalid_nav_action");
        }

        private static void RestartApplication(IWin32Window owner)
        {
            // If the owner is itself the main window, it is used. Otherwise the current main
            // window is tried.
            IDaqiqMainWindow mainWindow = owner as IDaqiqMainWindow ?? DaqiqMainWindow.Current;
            // The main window's own restart is preferred while its form is alive. The external
            // helper below is used only when no usable main window exists.
            if (mainWindow != null && mainWindow.MainForm != null && !mainWindow.MainForm.IsDisposed)
            {
                mainWindow.RestartApplication();
                return;
            }

            try
            {
                // The current process id is passed to the helper together with the path derived on
                // the next line.
                int currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
                // Every ".exe" in the executable path is replaced with "_Update.exe", so
                // "Main.exe" becomes "Main_Update.exe". The replacement is case-sensitive, so an
                // ".EXE" suffix would be left as it is.
                string restartHelperPath = Application.ExecutablePath.Replace(".exe", "_Update.exe");

                // The helper file is started directly, not through the shell, without a window,
                // and receives both values as quoted arguments.
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(
                    DaqiqScriptService.RestartHelperFileName,
                    $"\"{currentProcessId}\" \"{restartHelperPath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                // The helper is started before this process closes, so the restart does not depend
                // on code running after the close.
                System.Diagnostics.Process.Start(psi);

                // A live owner Form is closed. Without one, Application.Exit ends the message
                // loops.
                if (owner is Form form && !form.IsDisposed)
                {
                    form.Close();
                }
                else
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                // A failed fallback restart is only logged. The caller still gets its normal
                // result, and the application keeps running.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "RestartAppFallback", "NavigationRouter", null, "restart_fallback_failed");
            }
        }

        private static bool EnsureNavigationAllowed(string navName, IWin32Window owner)
        {
            bool allowed;
            try
            {
                // Asks the workspace configuration whether this nav item is enabled. The result
                // decides between opening silently and showing the workspace message.
                allowed = AppConfigService.IsWorkspaceNavItemAllowed(navName);
            }
            catch (Exception)
            {
                // لا يُكسر الفتح إذا تعذّرت قراءة إعدادات مساحة العمل.
                return true;
            }

            if (allowed)
                return true;

            // The refusal message names the workspace configuration and points to the initial
            // settings. It is shown once here and the caller just stops.
            MessageBox.Show(
                owner,
                AppConfigService.WorkspaceConfigurationUserMessage + Environment.NewLine + DaqiqUiText.OpenInitialSettingsToCustomizeWorkspace,
                DaqiqUiText.AvailableTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// فحص الأقسام المفعّلة قبل فتح أي شاشة أو تشغيل أي إجراء.
        /// </summary>
        private static bool EnsureSectorAllowed(string navName, IWin32Window owner)
        {
            // A blank name has no sector to test and passes. Later steps decide what happens to
            // it.
            if (string.IsNullOrWhiteSpace(navName))
                return true;

            // Only the sector lookups use the trimmed key. The caller's switch still matches the
            // untrimmed name.
            string key = navName.Trim();

            // The checks run in a fixed order, and the first group containing the key decides the
            // result. A name matching no group passes at the end.
            if (string.Equals(key, ConstNavigationNames.RestaurantSection, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsSectorGroupVisible(RalveDor.Permission.AppFormsCatalog.SectorRestaurantKitchen))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.Restaurant, DaqiqUiText.RestaurantSectorInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            // Pharmacy names pass only when their own sector key is visible; there is no
            // group-level fallback as for leases or projects.
            if (PharmacySectorRoutes.Contains(key))
            {
                if (!DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.Pharmacy, DaqiqUiText.PharmacySectorInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            // Leases open when either the leases sector group or this key alone is visible.
            if (string.Equals(key, ConstNavigationNames.LeaseContracts, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsSectorGroupVisible(RalveDor.Permission.AppFormsCatalog.SectorLeases)
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.LeaseContracts, DaqiqUiText.LeaseSectorInactive + Environment.NewLine + DaqiqUiText.OpenLeaseSectorSetting);
                    return false;
                }
                return true;
            }

            // Project screens and project actions open when the projects group or the single key
            // is visible. ProjectSectorRoutes covers both kinds.
            if (ProjectSectorRoutes.Contains(key))
            {
                if (!DaqiqBusinessTypeService.IsSectorGroupVisible(RalveDor.Permission.AppFormsCatalog.SectorProjects)
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.Projects, DaqiqUiText.ProjectsSectorInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            // Installment names pass when the installments feature or the individual key is
            // visible.
            if (InstallmentSectorRoutes.Contains(key))
            {
                if (!DaqiqBusinessTypeService.IsInstallmentsVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.Installments, DaqiqUiText.InstallmentsSectorInactive + Environment.NewLine + DaqiqUiText.OpenInstallmentsSetting);
                    return false;
                }
                return true;
            }

            if (PosSectorRoutes.Contains(key))
            {
                // RestaurantPos must first pass a restaurant-kitchen visibility test. After that,
                // like every POS name, it must pass the general POS test.
                if (string.Equals(key, ConstNavigationNames.RestaurantPos, StringComparison.OrdinalIgnoreCase)
                    && !DaqiqBusinessTypeService.IsSectorGroupVisible(RalveDor.Permission.AppFormsCatalog.SectorRestaurantKitchen)
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.Restaurant, DaqiqUiText.RestaurantPosInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                // Any POS name is refused when neither the POS feature nor its own key is visible,
                // even after the restaurant test has passed.
                if (!DaqiqBusinessTypeService.IsPosVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.Pos, DaqiqUiText.PosSectorInactive + Environment.NewLine + DaqiqUiText.OpenPosSetting);
                    return false;
                }
                return true;
            }

            // Barcode scales, item labels, price checker, prep orders and expiry batches each have
            // a feature switch, with the single key as a second way in.
            if (string.Equals(key, ConstNavigationNames.BarcodeScales, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsBarcodeScalesVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.BarcodeScales, DaqiqUiText.BarcodeScalesInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            if (string.Equals(key, ConstNavigationNames.ItemInfo, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsBarcodeLabelsVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.BarcodeLabels, DaqiqUiText.BarcodeLabelsInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            if (string.Equals(key, ConstNavigationNames.PriceLabelBlue, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsPriceCheckerVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.PriceChecker, DaqiqUiText.PriceCheckerInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            if (string.Equals(key, ConstNavigationNames.PrepOrders, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsPrepOrdersVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.PrepOrders, DaqiqUiText.PrepOrdersInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            if (string.Equals(key, ConstNavigationNames.ExpiryBatches, StringComparison.OrdinalIgnoreCase))
            {
                if (!DaqiqBusinessTypeService.IsExpiryBatchesVisible()
                    && !DaqiqBusinessTypeService.IsSectorKeyVisible(key))
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.ExpiryBatches, DaqiqUiText.ExpiryBatchesInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate);
                    return false;
                }
                return true;
            }

            // The inventory group has no per-key override. Only the inventory-and-warehouses
            // visibility decides, so these names cannot be enabled one by one.
            if (InventoryWarehouseRoutes.Contains(key))
            {
                if (!DaqiqBusinessTypeService.IsInventoryAndWarehousesVisible())
                {
                    DaqiqDialogs.Warn(owner, DaqiqUiText.InventoryWarehouses, DaqiqUiText.InventoryWarehousesInactive + Environment.NewLine + DaqiqUiText.OpenInventorySetting);
                    return false;
                }
                return true;
            }

            // Names outside every group pass. The sector filter only narrows the groups listed
            // above.
            return true;
        }

        private static bool EnsureSerialSectorAllowed(IWin32Window owner)
        {
            // The serial screen depends only on the BusinessTypeServices setting, read as false
            // when missing.
            if (DaqiqSettingsService.GetBool(DaqiqSettingsKeys.BusinessTypeServices, false))
                return true;

            MessageBox.Show(
                owner,
                DaqiqUiText.SerialNumbersInactive + Environment.NewLine + DaqiqUiText.OpenServicesSectorSetting,
                DaqiqUiText.ItemSerials,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        private static bool EnsureWarrantyPoliciesAvailable(IWin32Window owner)
        {
            // The services setting is enough on its own. Without it, the warranty service's own
            // enabled flag is checked next.
            if (DaqiqSettingsService.GetBool(
                    DaqiqSettingsKeys.BusinessTypeServices,
                    false))
                return true;

            // Warranty screens also open when the warranty feature is enabled while the services
            // setting is off.
            if (WarrantyPolicyService.IsEnabled())
                return true;

            MessageBox.Show(
                owner,
                DaqiqUiText.WarrantyPoliciesInactive + Environment.NewLine + DaqiqUiText.OpenServicesSectorBeforePolicies,
                DaqiqUiText.WarrantyPolicies,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        private static bool EnsureRestaurantSectorAllowed(string navName, IWin32Window owner)
        {
            // Same three-state archive check as EnsureClientManagementAllowed, applied to the
            // restaurant-kitchen sector.
            DaqiqSectorAccess access =
                DaqiqSectorArchive.GetAccess(
                    RalveDor.Permission.AppFormsCatalog.SectorRestaurantKitchen,
                    navName);
            if (access == DaqiqSectorAccess.Normal)
                return true;
            // An archived restaurant sector shows its notice and still opens the screen.
            if (access == DaqiqSectorAccess.Archive)
            {
                MessageBox.Show(
                    owner,
                    DaqiqSectorArchive.BuildArchiveNotice(
                        RalveDor.Permission.AppFormsCatalog.SectorRestaurantKitchen,
                        navName),
                    DaqiqUiText.RestaurantArchiveTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return true;
            }

            MessageBox.Show(
                owner,
                DaqiqUiText.RestaurantKitchenInactive + Environment.NewLine + DaqiqUiText.OpenBusinessSetupToActivate,
                DaqiqUiText.Restaurant,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// EnsureSectorAllowed reads this set. It mixes project screens with project actions, so
        /// one gate covers both CreateScreen and TryRunAction.
        /// </summary>
        private static readonly HashSet<string> ProjectSectorRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.ProjectsCenter, ConstNavigationNames.ProjectDashboard,
            ConstNavigationNames.ProjectReports, ConstNavigationNames.ProjectCostBreakdown,
            ConstNavigationNames.ProjectBudgetVsActual, ConstNavigationNames.ProjectsBacklog,
            ConstNavigationNames.ProjectsAttention, ConstNavigationNames.ProjectExpenseBreakdown,
            ConstNavigationNames.ProjectItemsConsumed, ConstNavigationNames.ProjectClientStatement,
            ConstNavigationNames.ProjectStatement, ConstNavigationNames.ProjectPosition,
            ConstNavigationNames.ProjectWipBalances, ConstNavigationNames.ProjectRevenue,
            ConstNavigationNames.ProjectsHub, ConstNavigationNames.NewProject,
            ConstNavigationNames.ProgressBillings, ConstNavigationNames.ProjectWages,
            ConstNavigationNames.ProjectExpenseAdd, ConstNavigationNames.SubcontractorBill,
            ConstNavigationNames.ProjectAdvanceReceipt, ConstNavigationNames.ProjectCollection,
            ConstNavigationNames.ProjectCompletionWizard, ConstNavigationNames.ProjectFinancialClose,
        };

        /// <summary>
        /// Installment screens that share the installments visibility rule.
        /// </summary>
        private static readonly HashSet<string> InstallmentSectorRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.Installments, ConstNavigationNames.InvoiceInstallmentPlan, ConstNavigationNames.InvoiceInstallmentReport,
        };

        /// <summary>
        /// Both POS terminals, the sessions and terminals screens, and the restaurant POS. Only the
        /// restaurant POS gets the extra restaurant check.
        /// </summary>
        private static readonly HashSet<string> PosSectorRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.POSTerminal, ConstNavigationNames.RestaurantPos, ConstNavigationNames.POSSessions, ConstNavigationNames.POSTerminals,
        };

        /// <summary>مسارات المخزون والمستودعات.</summary>
        private static readonly HashSet<string> InventoryWarehouseRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ConstNavigationNames.Store, ConstNavigationNames.Units, ConstNavigationNames.StoreMove, ConstNavigationNames.StoreTransferReview,
            ConstNavigationNames.StockCount, ConstNavigationNames.LettersOfCredit,
            ConstNavigationNames.ReplenishmentPlanner, ConstNavigationNames.ImportOrderTracking, ConstNavigationNames.ItemReplenishmentProfile,
            ConstNavigationNames.ReplenishmentReports,
            ConstNavigationNames.PriceCatalogSearch, ConstNavigationNames.ItemsQuickAdd, ConstNavigationNames.ItemsMoveCategory,
            ConstNavigationNames.BulkPriceUpdate,
            ConstNavigationNames.InvoiceServicePro, ConstNavigationNames.InvoicePriceOfferSale, ConstNavigationNames.InvoiceDamaged,
            ConstNavigationNames.DiscountPlans,
            ConstNavigationNames.PaymentCards, ConstNavigationNames.CardSettlement, ConstNavigationNames.CardSettlementForm,
            ConstNavigationNames.InventoryLedger, ConstNavigationNames.SalesAnalytics, ConstNavigationNames.SalesForecast,
            ConstNavigationNames.StockOnHand, ConstNavigationNames.ItemMovement, ConstNavigationNames.InventoryInsights,
            ConstNavigationNames.InventoryByStoreSummary,
            ConstNavigationNames.DisclosureInventory, ConstNavigationNames.ReorderPurchaseInvoice,
        };

        /// <summary>
        /// يبني قائمة الأزرار السريعة من العناصر المرئية في كتالوج التنقل،
        /// مرتبة حسب العنوان المختصر أو العنوان الكامل.
        /// </summary>
        public static List<FrmHomeTab.QuickActionDef> GetQuickActions()
        {
            // Built in catalog order and sorted only on return, so the dedup keeps the first
            // visible item seen for each name.
            var result = new List<FrmHomeTab.QuickActionDef>();
            // The one-time route self-check runs before the list is built, so the first home-tab
            // load records any drift.
            VerifyRoutesOnce();
            try
            {
                // Only visible catalog items are used. Hidden items never appear as quick actions,
                // whatever their route.
                foreach (NavItem item in DaqiqNavCatalog.GetVisibleItems())
                {
                    // Items without a name or title are skipped, so every quick action has a key
                    // and a caption.
                    if (item == null || string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Title)) continue;
                    // Names are deduplicated case-insensitively by scanning the growing list, so
                    // cost grows with the square of the item count.
                    if (result.Any(x => string.Equals(x.Key, item.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    result.Add(new FrmHomeTab.QuickActionDef
                    {
                        Key = item.Name,
                        Caption = item.Title,
                        ShortCaption = item.ShortTitle,
                        PermissionKey = item.PermissionKey
                    });
                }
            }
            catch (Exception ex)
            {
                // A catalog failure is logged and the items added so far are still returned,
                // possibly none, instead of breaking the home tab.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "NavigationRouter.GetQuickActions", null, "NavigationRouter", "quick_actions_failed");
            }

            // Sorting uses the short caption when present and the full caption otherwise, with
            // ordinal comparison. Example: an item with a blank short title sorts by its full
            // title.
            return result.OrderBy(x => (string.IsNullOrWhiteSpace(x.ShortCaption) ? x.Caption : x.ShortCaption), StringComparer.Ordinal).ToList();
        }
    }
}
