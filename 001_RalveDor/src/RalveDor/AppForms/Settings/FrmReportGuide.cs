/*
 * Shows a searchable, right-to-left guide to the reports in ReportHelpCatalog and can open a
 * chosen report from it. A hosted WPF GuideWpfSurface gets delegates from the constructor and
 * calls back into this form to list categories, filter and sort topics, build a topic's detail
 * sections, and check or start navigation. Menu paths and navigation targets come from a lazily
 * built cache of MelroliaNavCatalog entries keyed by permission key, with a static path table as
 * fallback. Opening a report is queued with BeginInvoke; a modal guide first closes and then
 * navigates from OnFormClosed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Models;
using DevExpress.XtraEditors;
using System.Windows.Forms.Integration;
using RalveDor.Localization;
using RalveDor.Permission;

namespace RalveDor.AppForms.Settings;

/// <summary>لیست و شرح گزارش‌ها در کاتالوگ همسان با سامانه.</summary>
public class FrmReportGuide : XtraForm
{
    /// <summary>
    /// Hosts the WPF surface; OnFormClosed clears its Child and disposes it.
    /// </summary>
    private ElementHost _host;
    private GuideWpfSurface _surface;
    private Dictionary<string, NavTarget> _navTargets;
    /// <summary>
    /// Set only when a report is opened from a modal guide, and consumed once in OnFormClosed
    /// together with _pendingOwner.
    /// </summary>
    private NavTarget _pendingOpen;
    private IWin32Window _pendingOwner;
    /// <summary>
    /// Holds a key passed to SelectReport before the form is shown; OnShown applies it after
    /// InitializeSurface and then clears it.
    /// </summary>
    private string _pendingSelectKey;
    private IContainer components;

    /// <summary>
    /// Fallback menu paths keyed by permission key, compared case-insensitively.
    /// ResolveReportMenuPath reads this only when the catalog cache has no entry or a blank path
    /// for the key.
    /// </summary>
    private static readonly Dictionary<string, string> NavigationPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [FMainPermissionKeys.IncomeReport] = "گزارش ← درآمد",
        [FMainPermissionKeys.IncomeDetailReport] = "گزارش ← درآمد جزئیات",
        [FMainPermissionKeys.CostsReport] = "گزارش ← هزینه ها",
        [FMainPermissionKeys.CostDetailsReport] = "گزارش ← ریز هزینه ها",
        [FMainPermissionKeys.CashOpeningReport] = "گزارش ← افتتاحیه صندوق",
        [FMainPermissionKeys.CashPaymentVoucher] = "گزارش ← سند پرداخت نقدی",
        [FMainPermissionKeys.CashReceiptVoucher] = "گزارش ← سند دریافت نقدی",
        [FMainPermissionKeys.CashDailyReport] = "گزارش ← مانده صندوق روزانه",
        [FMainPermissionKeys.CostCenterReport] = "گزارش ← تفصیلی مراکز هزینه",
        [FMainPermissionKeys.SalaryReport] = "گزارش ← حقوق و دستمزد",
        [FMainPermissionKeys.EmployeeActionReport] = "گزارش ← کارکنان و عملکرد صندوق",
        [FMainPermissionKeys.TradersReport] = "گزارش ← اشخاص (سهامداران، تامین کنندگان، مشتریان)",
        [FMainPermissionKeys.OfficialBalanceReport] = "گزارش ← موجودی رسمی اشخاص",
        [FMainPermissionKeys.DailyBalanceReport] = "گزارش ← خلاصه‌ای تراز آزمایشی",
        [FMainPermissionKeys.TrialBalanceReport] = "گزارش ← تراز آزمایشی",
        [FMainPermissionKeys.PendingDocumentsReport] = "گزارش ← اسناد در جریان",
        [FMainPermissionKeys.CashExpensesReport] = "گزارش ← ریز هزینه های صندوق",
        [FMainPermissionKeys.CashIncomeReport] = "گزارش ← ریز درآمدهای صندوق",
        [FMainPermissionKeys.BalanceSheetReport] = "گزارش ← ترازنامه مالی",
        [FMainPermissionKeys.IncomeStatementReport] = "گزارش ← مقایسه درآمد و هزینه",
        [FMainPermissionKeys.QualitySettings] = "گزارش ← کیفیت چاپ گزارشها",
        [FMainPermissionKeys.AdvancedReports] = "گزارش ← محورهای 12 گانه",
        [FMainPermissionKeys.SaleOldInvoice] = "گزارش ← فاکتور فروش قدیم",
        [FMainPermissionKeys.JournalReport] = "گزارش ← ژورنال",
        [FMainPermissionKeys.LedgerReport] = "گزارش ← دفتر کل",
        [FMainPermissionKeys.PartnerLedger] = "گزارش ← حساب های تفصیلی",
        [FMainPermissionKeys.TransactionHistory] = "گزارش ← تاریخچه تراکنش ها",
        [FMainPermissionKeys.AdministrativeControlReport] = "گزارش ← کنترل اداری صندوق و حساب ها",
        [FMainPermissionKeys.InventoryValuationReport] = "گزارش ← ارزش ریالی موجودی کالای فروشگاهی",
        [FMainPermissionKeys.ProjectBudgetReport] = "گزارش ← بودجه بندی, هزینه ها و تسویه حساب پروژه",
        [FMainPermissionKeys.ProjectWatchReport] = "گزارش ← ناظر مراقب پروژه ها",
        [FMainPermissionKeys.BudgetPlan] = "گزارش ← برنامه بودجه",
        [FMainPermissionKeys.BudgetTracking] = "گزارش ← پیگیری بودجه",
        [FMainPermissionKeys.BudgetReconciliation] = "گزارش ← تطابق بودجه",
        [FMainPermissionKeys.BudgetAdjustment] = "گزارش ← تعدیل بودجه",
        [FMainPermissionKeys.BudgetTransition] = "گزارش ← انتقال بودجه",
        [FMainPermissionKeys.BudgetLedger] = "گزارش ← دفتر بودجه",
        [FMainPermissionKeys.BudgetSummaryReport] = "گزارش ← خلاصه بودجه",
        [FMainPermissionKeys.IncomeDetailReport] = "گزارش ← ریز درآمدهای صندوق",
        [FMainPermissionKeys.DailyCashFlowReport] = "گزارش ← جریان روزانه آلفا",
        [FMainPermissionKeys.StoreAccountBalancesReport] = "گزارش ← مانده های حساب — فروشگاه گاما",
        [FMainPermissionKeys.AllocationFromBank] = "گزارش ← تخصیص بودجه از بانک",
        [FMainPermissionKeys.CashAllocationAmount] = "گزارش ← مبلغ تخصیص صندوق از بانک",
        [FMainPermissionKeys.ReturnedFundsClose] = "گزارش ← بستن تخصیص های بازگشتی به صندوق",
        [FMainPermissionKeys.GoldPurchaseReport] = "گزارش ← خرید طلا (تحت وکالت)",
        [FMainPermissionKeys.GoldSaleReport] = "گزارش ← فروش طلا (تحت وکالت)",
        [FMainPermissionKeys.GoldPaymentReceipt] = "گزارش ← دریافت و پرداخت وجه طلا",
        [FMainPermissionKeys.GoldStockReport] = "گزارش ← موجودی طلا",
        [FMainPermissionKeys.ExpenseAllocationReport] = "گزارش ← تخصیص هزینه های مشترک",
        [FMainPermissionKeys.CostPerUnitAnalysis] = "گزارش ← تحلیل هزینه بر واحد",
        [FMainPermissionKeys.WaitersCostCenters] = "گزارش ← حقوق، بازاریابان و مراکز هزینه",
        [FMainPermissionKeys.DailyReportQMaftooh] = "گزارش ← گزارش روزانه آیتم های مفتوح",
        [FMainPermissionKeys.SystemSafeReport] = "گزارش ← صندوق سیستمی",
        [FMainPermissionKeys.AmanatCashReport] = "گزارش ← نقدینگی بانک و امانت",
        [FMainPermissionKeys.ReimbursementCashReport] = "گزارش ← نقدینگی بانک و تنخواه",
        [FMainPermissionKeys.AdministrativeExpensesReport] = "گزارش ← هزینه های اداری صندوق",
        [FMainPermissionKeys.SaleOldPurchaseDetails] = "گزارش ← جزئیات خرید فروش قدیم",
        [FMainPermissionKeys.SaleOldReceiveToMelrolia] = "گزارش ← پیگیری دریافتی های آلفا",
        [FMainPermissionKeys.AdministrativeCostRates] = "گزارش ← ضرایب هزینه اداری",
        [FMainPermissionKeys.CostCenterRelations] = "گزارش ← نسبت مراکز هزینه",
        [FMainPermissionKeys.HRAndFactoryReport] = "گزارش ← پرسنل و کارخانه",
        [FMainPermissionKeys.HRCostReport] = "گزارش ← هزینه‌های نیروی انسانی",
        [FMainPermissionKeys.SalesCommissionReport] = "گزارش ← درصد پورسانت فروشندگان",
        [FMainPermissionKeys.SalesPersonActivity] = "گزارش ← فعالیت فروشندگان",
        [FMainPermissionKeys.SalarySpecification] = "گزارش ← شرح حقوق",
        [FMainPermissionKeys.HRSettings] = "گزارش ← تنظیمات نیروی انسانی",
        [FMainPermissionKeys.PersonsSummary] = "گزارش ← خلاصه اشخاص",
        [FMainPermissionKeys.BankGuaranteeReport] = "گزارش ← ضمانت نامه بانکی",
        [FMainPermissionKeys.BankFinanceReport] = "گزارش ← تامین مالی بانک",
        [FMainPermissionKeys.VariousFundraisingReport] = "گزارش ← تامین مالی متفرقه",
        [FMainPermissionKeys.TotalIncomeAuditReport] = "گزارش ← کنترل درآمد کل",
        [FMainPermissionKeys.CentralAccountingUnitReport] = "گزارش ← محوله حسابداری مرکزی",
        [FMainPermissionKeys.ObjectCentricReport] = "گزارش ← اسناد اشخاص (محوله ساز شرکت)",
        [FMainPermissionKeys.SaleOldReporting] = "گزارش ← گزارشگری امور فروش قدیم",
        [FMainPermissionKeys.SaleInvoiceRegistration] = "گزارش ← فاکتور و دریافت و پرداخت های حساب دارایی ثابت فروش قدیم",
        [FMainPermissionKeys.SubsidybySales] = "گزارش ← یارانه فروش",
        [FMainPermissionKeys.InventoryCountReport] = "گزارش ← انبارگردانی",
        [FMainPermissionKeys.RawCost] = "گزارش ← بهای تمام شده مواد اولیه",
        [FMainPermissionKeys.InventoryReal] = "گزارش ← موجودی عینی فروشگاه آلفا-بتا"
    };

    /// <summary>
    /// Built on first access, then reused for the form's lifetime, including when the build failed
    /// partway.
    /// </summary>
    private Dictionary<string, NavTarget> NavTargets
    {
        get
        {
            if (_navTargets != null)
            {
                return _navTargets;
            }

            var d = new Dictionary<string, NavTarget>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A null group list counts as empty. A null group or null Children is skipped.
                foreach (var group in Models.MelroliaNavCatalog.GetGroups() ?? new List<NavGroup>())
                {
                    if (group?.Children == null)
                    {
                        continue;
                    }

                    foreach (var item in group.Children)
                    {
                        // Action items are skipped, so they never become a navigation target.
                        if (item == null || item.Kind == NavItemKind.Action)
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(item.PermissionKey) || string.IsNullOrWhiteSpace(item.Name))
                        {
                            continue;
                        }

                        // The first item with a given permission key wins; later duplicates in any
                        // group are ignored.
                        if (d.ContainsKey(item.PermissionKey))
                        {
                            continue;
                        }

                        // Path joins the trimmed group and item titles, so group "A " with item "
                        // B" gives "A ← B".
                        d[item.PermissionKey] = new NavTarget
                        {
                            NavName = item.Name,
                            Title = item.Title,
                            Path = ((group.Title ?? string.Empty).Trim() + " ← " + (item.Title ?? string.Empty).Trim())
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning and not rethrown. Entries added before the
                // failure are still cached below.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "NavTargets", Name, null, "Building report navigation targets failed.", null, null, null, MelroliaErrorSeverity.Warning);
            }

            _navTargets = d;
            return _navTargets;
        }
    }

    /// <summary>
    /// Prefers the path built from the catalog and falls back to NavigationPaths. Returns null when
    /// neither has a key, and BuildSections then shows a localized direct-access text. A null key
    /// is looked up as an empty string.
    /// </summary>
    private string ResolveReportMenuPath(string reportKey)
    {
        return NavTargets.TryGetValue(reportKey ?? string.Empty, out var info)
               && !string.IsNullOrWhiteSpace(info.Path)
            ? info.Path
            : NavigationPaths.TryGetValue(reportKey ?? string.Empty, out var legacyPath)
                ? legacyPath
                : null;
    }

    /// <summary>
    /// A report is navigable only if it has a catalog target and DrillDownService.CanOpen accepts a
    /// NavScreenDrill built from the target's name, the report key and its title.
    /// </summary>
    private bool CanNavigateToReport(string reportKey)
    {
        if (!NavTargets.TryGetValue(reportKey ?? string.Empty, out var info))
        {
            return false;
        }

        var popupInfo = new NavScreenDrill(info.NavName, reportKey, info.Title);
        return DrillDownService.CanOpen(popupInfo);
    }

    /// <summary>
    /// Called by the surface when the user opens a report. An unknown key does nothing.
    /// </summary>
    private void ExecuteOpenReportFromGuide(string reportKey)
    {
        if (!NavTargets.TryGetValue(reportKey ?? string.Empty, out var info))
        {
            return;
        }

        // Path carries the report key here, not the menu path, so ExecuteNavigate builds the same
        // NavScreenDrill that CanNavigateToReport checked.
        var pending = new NavTarget { NavName = info.NavName, Title = info.Title, Path = reportKey };
        // BeginInvoke needs a live window handle. Without one the request is dropped.
        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }

        // Queued so that navigation, and possibly closing this form, runs after the surface's
        // current event handler returns.
        BeginInvoke((Action)(() => ExecutePendingNavigation(pending)));
    }

    private void ExecutePendingNavigation(NavTarget navTarget)
    {
        if (navTarget == null || IsDisposed)
        {
            return;
        }

        var preferredScreenOwner = ResolvePreferredScreenPlacementOwner();
        // While a modal guide is open, other windows stay blocked. The target is stored, the
        // dialog closes, and OnFormClosed opens the report afterwards.
        if (Modal)
        {
            _pendingOpen = navTarget;
            _pendingOwner = preferredScreenOwner;
            Close();
            return;
        }

        ExecuteNavigate(navTarget, preferredScreenOwner);
    }

    /// <summary>
    /// An MDI child places new screens relative to itself. Otherwise its owner is used, or the
    /// active form if it has no owner.
    /// </summary>
    private IWin32Window ResolvePreferredScreenPlacementOwner()
    {
        if (MdiParent != null)
        {
            return this;
        }

        return Owner ?? Form.ActiveForm;
    }

    private void ExecuteNavigate(NavTarget navTarget, IWin32Window preferredScreenOwner)
    {
        if (navTarget is null)
        {
            return;
        }

        // A failure to open is logged as an error and not shown to the caller.
        try
        {
            var popupInfo = new NavScreenDrill(navTarget.NavName, navTarget.Path, navTarget.Title);
            DrillDownService.Open(popupInfo, preferredScreenOwner);
        }
        catch (Exception ex)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "ExecuteNavigate", Name, null, "Opening the report from the guide failed.", null, null, null, MelroliaErrorSeverity.Error);
        }
    }

    public FrmReportGuide()
    {
        InitializeComponent();

        // Overrides the ClientSize set in InitializeComponent.
        WindowState = FormWindowState.Maximized;

        _surface = new GuideWpfSurface(
            LocalizationService.L("rptGuide.Title"),
            LocalizationService.L("rptGuide.Intro"),
            () => ReportHelpCatalog.Items.Values.Where(r => IsVisible(r)).Select(r => GetCategoryDisplayName(r.Category)).Distinct().ToList(),
            (category, q) =>
            {
                // Topics are the visible catalog reports, optionally narrowed by category display
                // name and by search text.
                IEnumerable<ReportHelpInfo> enumerable = ReportHelpCatalog.Items.Values.Where(r => IsVisible(r));
                if (!string.IsNullOrEmpty(category))
                {
                    // Compares display names, not enum values, because the surface works with the
                    // strings produced by GetCategoryDisplayName.
                    enumerable = enumerable.Where(r => GetCategoryDisplayName(r.Category) == category);
                }

                if (!string.IsNullOrWhiteSpace(q))
                {
                    // Matches a case-insensitive substring of the title, short description,
                    // when-to-use text, for-owner text or any tag. With q " cash ", a report whose
                    // title contains "Cash" matches.
                    enumerable = enumerable.Where(r =>
                    {
                        var ql = q.Trim();
                        return Contains(r.Title, ql) || Contains(r.ShortDescription, ql) || Contains(r.WhenToUse, ql) || Contains(r.ForOwner, ql) || r.Tags?.Any(t => Contains(t, ql)) == true;
                    });
                }

                // Sorted by title using ordinal comparison, not culture-aware comparison.
                return enumerable
                    .OrderBy(r => r.Title, StringComparer.Ordinal)
                    .Select(r => new GuideWpfSurface.GuideTopic
                    {
                        Key = r.Key,
                        Title = r.Title,
                        Category = GetCategoryDisplayName(r.Category)
                    })
                    .ToList();
            },
            BuildSections,
            CanNavigateToReport,
            ExecuteOpenReportFromGuide,
            LocalizationService.L("rptGuide.SearchPh"),
            false);

        // The WPF surface fills the whole form through an ElementHost.
        _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
        Controls.Add(_host);
        FormClosed += OnFormClosed;
    }


    /// <summary>
    /// Checks permission only when the form is shown. If access is denied, Close is queued with
    /// BeginInvoke instead of being called inside OnShown.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!PermissionUI.EnsureCanView(Name.ToString(), this))
        {
            BeginInvoke(new System.Action(Close));
            return;
        }

        try
        {
            // Clears both the WinForms wait cursor and the WPF Mouse.OverrideCursor, since the
            // hosted surface follows the WPF override.
            UseWaitCursor = false;
            Mouse.OverrideCursor = null;
            // The surface is initialized here, not in the constructor. A pending selection can
            // only be applied after this call.
            _surface.InitializeSurface();
            if (!string.IsNullOrEmpty(_pendingSelectKey))
            {
                _surface.TrySelectTopic(_pendingSelectKey);
                _pendingSelectKey = null;
            }
        }
        catch (Exception ex)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "OnShown", Name, null, "Initializing the report guide failed.", null, null, null, MelroliaErrorSeverity.Error);
        }
    }

    /// <summary>انتخاب گزارش مورد نظر در فهرست راهنما؛ اگر فرم هنوز نمایش داده نشده، پس از نمایش انتخاب می‌شود.</summary>
    public void SelectReport(string reportKey)
    {
        // A null or whitespace key is ignored.
        if (string.IsNullOrWhiteSpace(reportKey))
        {
            return;
        }
        // Before the form is shown, the key is stored and applied in OnShown. A later call before
        // showing replaces an earlier one.
        if (IsHandleCreated && Visible && _surface != null)
        {
            _surface.TrySelectTopic(reportKey);
        }
        else
        {
            _pendingSelectKey = reportKey;
        }
    }

    /// <summary>
    /// Empty or null text never matches. Callers pass a trimmed, non-empty query.
    /// </summary>
    private static bool Contains(string text, string q)
    {
        return !string.IsNullOrEmpty(text) && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A null entry, or one whose key is hidden for the current business sector, is excluded from
    /// lists, search and details.
    /// </summary>
    private static bool IsVisible(ReportHelpInfo info)
    {
        return info != null && MelroliaBusinessTypeService.IsSectorKeyVisible(info.Key);
    }

    /// <summary>
    /// Returns an empty list for unknown or hidden reports. Otherwise it returns four sections in a
    /// fixed order: menu path, goal, when to use, and role.
    /// </summary>
    private IReadOnlyList<GuideWpfSurface.GuideSection> BuildSections(string reportKey)
    {
        var info = ReportHelpCatalog.Get(reportKey);
        if (info == null || !IsVisible(info))
        {
            return new List<GuideWpfSurface.GuideSection>();
        }

        var path = ResolveReportMenuPath(reportKey);

        return new List<GuideWpfSurface.GuideSection>
        {
            new GuideWpfSurface.GuideSection { Header = LocalizationService.L("rptGuide.SectionMenu"), Body = path ?? LocalizationService.L("rptGuide.SectionMenuDirect") },
            new GuideWpfSurface.GuideSection { Header = LocalizationService.L("rptGuide.SectionGoal"), Body = info.ShortDescription },
            new GuideWpfSurface.GuideSection { Header = LocalizationService.L("rptGuide.SectionWhen"), Body = info.WhenToUse },
            new GuideWpfSurface.GuideSection { Header = LocalizationService.L("rptGuide.SectionRole"), Body = info.ForOwner }
        };
    }

    /// <summary>
    /// The WPF child is detached before the host is disposed, and then any queued navigation from a
    /// modal close runs.
    /// </summary>
    private void OnFormClosed(object sender, FormClosedEventArgs e)
    {
        if (_host != null)
        {
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }

        // The pending target is copied and the fields are cleared before navigating, so it runs at
        // most once. If no owner was stored, the currently active form is used.
        var pending = _pendingOpen;
        var owner = _pendingOwner ?? Form.ActiveForm;
        _pendingOpen = null;
        _pendingOwner = null;
        if (pending == null)
        {
            return;
        }

        ExecuteNavigate(pending, owner);
    }

    /// <summary>
    /// Two categories use rptNav localization keys instead of rptGuide keys. Any other value falls
    /// back to the enum name.
    /// </summary>
    private static string GetCategoryDisplayName(ReportCategory c)
    {
        return c switch
        {
            ReportCategory.Analytical => LocalizationService.L("rptGuide.Cat.Analytical"),
            ReportCategory.Accounts => LocalizationService.L("rptGuide.Cat.Accounts"),
            ReportCategory.Projects => LocalizationService.L("rptGuide.Cat.Projects"),
            ReportCategory.Financial => LocalizationService.L("rptGuide.Cat.Financial"),
            ReportCategory.Control => LocalizationService.L("rptNav.Category.Control"),
            ReportCategory.Operational => LocalizationService.L("rptGuide.Cat.Operational"),
            ReportCategory.Inventory => LocalizationService.L("rptGuide.Cat.Inventory"),
            ReportCategory.QuickAccess => LocalizationService.L("rptNav.Category.QuickAccess"),
            _ => c.ToString()
        };
    }

    /// <summary>
    /// Disposes the designer container. The host is disposed in OnFormClosed, not here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the right-to-left layout and a localized title. The Name set here is the key that
    /// OnShown passes to PermissionUI.EnsureCanView.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1093, 614);
        Name = "FrmReportGuide";
        Text = LocalizationService.L("rptGuide.Title");
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
    }

    /// <summary>
    /// In the cache, Path is the display menu path. In a pending navigation it holds the report
    /// key.
    /// </summary>
    private sealed class NavTarget
    {
        public string NavName;
        public string Title;
        public string Path;
    }

}
