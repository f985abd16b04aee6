/*
 * Hosts a WPF help surface inside a maximized right-to-left WinForms form and feeds it from
 * AppHelpCatalog through callbacks that list category labels, filter topics, build a topic's
 * sections, test whether a topic has a screen, and open that screen. A topic key maps through
 * TopicNavNames to a nav item name, which ResolveScreenTarget looks up in the navigation catalog
 * to get the permission key and title handed to DrillDownService. While the form is modal, opening
 * a screen is deferred through _pendingOpen and _pendingOwner until FormClosed runs. Topics hidden
 * by sector or by the measurement module gate are excluded from both lists and details.
 */
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using DevExpress.Skins;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;

using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Layout;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;

using RalveDor.AppClasses.Design;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Data;
using RalveDor.AppClasses.ErrorHandling;
using RalveDor.AppClasses.Login;
using RalveDor.AppClasses.Permissions;
using RalveDor.AppClasses.SettingsApp;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Utils;
using RalveDor.AppForms;

using RalveDor.Models;


using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;

using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

using System.Windows.Media.Animation;

namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// نافذة الشرح — واجهة WPF خالصة مستضافة داخل النموذج.
    /// </summary>
    public class FrmAppGuide : XtraForm
    {
        /// <summary>
        /// Bridges WinForms to the WPF surface; FormClosed detaches, disposes and nulls it, so its
        /// teardown runs once.
        /// </summary>
        private ElementHost _host;
        private GuideWpfSurface _surface;
        /// <summary>
        /// Set only by OpenGuideTopicScreen when the form is modal; FormClosed reads and clears it.
        /// </summary>
        private FrmAppGuide.NavTarget _pendingOpen;
        /// <summary>
        /// Owner captured when the open was requested; FormClosed falls back to Form.ActiveForm
        /// when this is null.
        /// </summary>
        private IWin32Window _pendingOwner;

        private System.ComponentModel.IContainer components = null;

        // أسماء NavName الداخلية التي يدعمها DrillDownService لكل مفتاح شرح.
        private static readonly System.Collections.Generic.Dictionary<string, string> TopicNavNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                [AppHelpTopicKeys.Installation] = "Download",
                [AppHelpTopicKeys.CompanyInfo] = "CompanyInformation",
                [AppHelpTopicKeys.Dashboard] = "MainDashboard",
                [AppHelpTopicKeys.Warehouse] = "Warehouse",
                [AppHelpTopicKeys.SuppliersCustomers] = "DeceitfulClient",
                [AppHelpTopicKeys.ItemsGroups] = "ItemsGroups",
                [AppHelpTopicKeys.ItemsUnits] = "ItemsUnit",
                [AppHelpTopicKeys.ItemsList] = "ItemsList",
                [AppHelpTopicKeys.SalesInvoice] = "CashSaleBill",
                [AppHelpTopicKeys.SalesQuotations] = "OperationPriceOffer",
                [AppHelpTopicKeys.SalesReturn] = "CashSaleBill",
                [AppHelpTopicKeys.SalesRecurring] = "ProjectsInv",
                [AppHelpTopicKeys.PurchasesInvoice] = "BuyItemBill",
                [AppHelpTopicKeys.PurchasesOrders] = "OperationQutationPrice",
                [AppHelpTopicKeys.PurchasesReturn] = "BuyItemBill",
                [AppHelpTopicKeys.CashVouchers] = "CashBox",
                [AppHelpTopicKeys.BankVouchers] = "MoneyBox",
                [AppHelpTopicKeys.BankStatements] = "BankAccountInsNation",
                [AppHelpTopicKeys.ChecksNotes] = "ChecksNotes",
                [AppHelpTopicKeys.ProjectsCostCenters] = "projects",
                [AppHelpTopicKeys.AccountsTree] = "AccountsTree",
                [AppHelpTopicKeys.Journal] = "Journal",
                [AppHelpTopicKeys.CurrencyRate] = "CurrencyNew",
                [AppHelpTopicKeys.BouquetBills] = "BouquetBills",
                [AppHelpTopicKeys.MainReports] = "MainReports",
                [AppHelpTopicKeys.StatementReports] = "StatementReports",
                [AppHelpTopicKeys.SalesPurchasesReports] = "SalesAndPurchaseReport",
                [AppHelpTopicKeys.InventoryReports] = "InventoryReports",
                [AppHelpTopicKeys.SystemSettings] = "Settings",
                [AppHelpTopicKeys.Users] = "frmUsers",
                [AppHelpTopicKeys.VoucherTypes] = "VoucherTypes",
                [AppHelpTopicKeys.PermissionTemplates] = "UserPermission",
                [AppHelpTopicKeys.BusinessType] = "BusinessType",
                [AppHelpTopicKeys.DataExportImport] = "Data_Backup",
            };

        /// <summary>هدف الشاشة المرتبط بمفتاح الشرح: (NavName, PermissionKey, Title).</summary>
        private sealed class NavTarget
        {
            /// <summary>
            /// Copied from the matched nav item and passed unchanged into NavScreenDrill.
            /// </summary>
            public string NavName;
            public string PermissionKey;
            public string Title;
        }

        /// <summary>
        /// يبحث في NavGroup و NavItem بالـName عن عنصر القائمة المطابق لمفتاح الشرح؛
        /// عناصر الإجراء (Action) لا تُفتح كشاشة.
        /// </summary>
        private static NavTarget ResolveScreenTarget(string topicKey)
        {
            // A null, blank or unmapped key returns null without touching the catalog; the topic
            // lookup ignores case, while the nav name match below is ordinal.
            if (string.IsNullOrWhiteSpace(topicKey) || !TopicNavNames.TryGetValue(topicKey, out var nav)) return null;
            try
            {
                // A null group list counts as empty; groups and children are scanned in order and
                // the first child whose Name matches wins, so a match in an earlier group hides
                // later ones.
                foreach (var ng in MelroliaNavCatalog.GetGroups() ?? new List<NavGroup>())
                {
                    if (ng?.Children == null) continue;
                    foreach (var ni in ng.Children)
                    {
                        if (ni == null || !string.Equals(ni.Name, nav, StringComparison.Ordinal)) continue;
                        // An Action-kind match ends the search with null instead of continuing
                        // into later groups.
                        if (ni.Kind == NavItemKind.Action) return null; // لا تُفتح شاشة لحدث إجراء
                        return new NavTarget { NavName = ni.Name, PermissionKey = ni.PermissionKey, Title = ni.Title };
                    }
                }
            }
            catch (Exception ex)
            {
                // Catalog failures are logged as warnings and fall through to null, so callers
                // treat the topic as having no screen.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "MelroliaNavCatalog.GetGroups", "FrmAppGuide", null, "حل هدف شرح الشاشة.", null, null, null, MelroliaErrorSeverity.Warning);
            }
            return null;
        }

        /// <summary>
        /// Both steps must pass: the key must resolve to a screen item and DrillDownService.CanOpen
        /// must accept it; the constructor hands this to the surface as its drillability check.
        /// </summary>
        private static bool IsGuideTopicScreenDrillable(string topicKey)
        {
            var target = ResolveScreenTarget(topicKey);
            return target != null && DrillDownService.CanOpen(new NavScreenDrill(target.NavName, target.PermissionKey, target.Title));
        }

        /// <summary>
        /// Resolves the key at once, then queues the open with BeginInvoke so it runs on the form's
        /// thread after the surface callback returns; it is skipped when there is no handle or the
        /// form is disposed, because BeginInvoke needs a live handle.
        /// </summary>
        private void FrmAppGuide_OpenGuideTopicScreenCallbackMarshaled(string topicKey)
        {
            var target = ResolveScreenTarget(topicKey);
            if (target == null)
                return;
            if (!IsHandleCreated || IsDisposed)
                return;
            BeginInvoke(new Action(() => OpenGuideTopicScreen(target)));
        }

        /// <summary>تأخير فتح الشاشة لحين خروج نافذة الشرح من modal.</summary>
        private void OpenGuideTopicScreen(NavTarget target)
        {
            if (target == null || IsDisposed) return;

            var owner = ResolveGuideScreenOwner();
            // While shown modally, the target and owner are stored and the form closed; FormClosed
            // performs the open once the dialog has ended.
            if (Modal)
            {
                _pendingOpen = target;
                _pendingOwner = owner;
                Close();
                return;
            }

            ExecuteGuideTopicOpen(target, owner);
        }

        private IWin32Window ResolveGuideScreenOwner()
        {
            // As an MDI child the guide itself is the owner; otherwise its Owner, else the active
            // form, which may be null.
            if (this.MdiParent != null) return this;
            return this.Owner ?? Form.ActiveForm;
        }

        private void ExecuteGuideTopicOpen(NavTarget target, IWin32Window owner)
        {
            if (target == null) return;
            try
            {
                // Errors are logged at Error severity and swallowed, so neither the guide nor the
                // closing handler is interrupted.
                DrillDownService.Open(new NavScreenDrill(target.NavName, target.PermissionKey, target.Title), owner);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "DrillDownService.Open", this.Name, null, "فتح شاشة من نافذة الشرح.", null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        public FrmAppGuide()
        {
            InitializeComponent();

            // Maximized here, which overrides the centered start position set in
            // InitializeComponent.
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

            // The category callback returns distinct labels of visible topics in catalog order.
            // The filter callback treats an empty category as all and trims the search text. It
            // then matches that text case-insensitively against title, description, steps and
            // owner tips, and sorts by title ordinally. For example, a search of " inv " becomes
            // "inv" and matches any topic containing "INV" in one of those fields.
            _surface = new GuideWpfSurface(
                MelroliaStatusTexts.GuideShellTitle,
                MelroliaStatusTexts.GuideShellSubtitle,
                () => AppHelpCatalog.Items.Values
                    .Where(IsVisibleHelpTopic)
                    .Select(x => GetHelpCategoryLabel(x.Category))
                    .Distinct()
                    .ToList(),
                (cat, searchText) =>
                    AppHelpCatalog.Items.Values
                        .Where(IsVisibleHelpTopic)
                        .Where(x => string.IsNullOrEmpty(cat) || GetHelpCategoryLabel(x.Category) == cat)
                        .Where(x => string.IsNullOrWhiteSpace(searchText) ||
                            ContainsNormalized(x.Title, searchText.Trim()) ||
                            ContainsNormalized(x.ShortDescription, searchText.Trim()) ||
                            ContainsNormalized(x.Steps, searchText.Trim()) ||
                            ContainsNormalized(x.TipsForOwner, searchText.Trim()))
                        .OrderBy(x => x.Title, StringComparer.Ordinal)
                        .Select(x => new GuideWpfSurface.GuideTopic
                        {
                            Key = x.Key,
                            Title = x.Title,
                            Category = GetHelpCategoryLabel(x.Category)
                        })
                        .ToList(),
                topicKey =>
                {
                    // An unknown or hidden key yields an empty section list rather than null;
                    // otherwise four sections are returned in a fixed order: module, summary,
                    // steps, owner notes.
                    var item = AppHelpCatalog.Get(topicKey);
                    if (item == null || !IsVisibleHelpTopic(item))
                        return new List<GuideWpfSurface.GuideSection>();
                    return new List<GuideWpfSurface.GuideSection>
                    {
                        new GuideWpfSurface.GuideSection { Header = MelroliaLabels.Module, Body = GetHelpCategoryLabel(item.Category) },
                        new GuideWpfSurface.GuideSection { Header = MelroliaLabels.Summary, Body = item.ShortDescription },
                        new GuideWpfSurface.GuideSection { Header = MelroliaLabels.Steps, Body = item.Steps },
                        new GuideWpfSurface.GuideSection { Header = MelroliaLabels.OwnerNotesLabel, Body = item.TipsForOwner },
                    };
                },
                IsGuideTopicScreenDrillable,
                FrmAppGuide_OpenGuideTopicScreenCallbackMarshaled,
                MelroliaStatusTexts.SearchOrPlaceholder,
                true);

            _host = new ElementHost { Dock = DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            // FormClosed is subscribed once here; it is where the host is torn down and any
            // deferred screen is opened.
            this.FormClosed += FrmAppGuide_FormClosed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Permission is checked against the form's Name; on refusal Close is queued instead of
            // being called inside OnShown.
            if (!RalveDor.Permission.PermissionUI.EnsureCanView(Name, this))
            {
                BeginInvoke(new Action(Close));
                return;
            }

            try
            {
                // Both the WinForms wait cursor and the WPF override cursor are cleared before the
                // surface loads; a load failure is logged and the form stays open.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface.InitializeSurface();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "GuideWpfSurface.InitializeSurface", Name, null, "فشل تحميل نافذة الشرح.", null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Null or empty text never matches; otherwise this is a case-insensitive substring test,
        /// e.g. "Sales Invoice" with "INVOICE" gives index 6, so true.
        /// </summary>
        private static bool ContainsNormalized(string full, string word)
        {
            if (string.IsNullOrEmpty(full)) return false;
            return full.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// إخفاء مفاتيح الشرح غير الموجودة في القطاع الحالي، وجعل مفتاح قياس الجودة
        /// مرئياً فقط عند تفعيل الموديول في الإعدادات.
        /// </summary>
        private static bool IsVisibleHelpTopic(AppHelpTopicInfo item)
        {
            if (item == null)
                return false;

            // The measurement quality topic ignores the sector check and depends only on the
            // module gate.
            if (string.Equals(item.Key, AppHelpTopicKeys.MeasurementQualityDashboard, StringComparison.OrdinalIgnoreCase))
                return MeasureModuleGate.IsEnabled();

            return MelroliaBusinessTypeService.IsSectorKeyVisible(item.Key);
        }

        /// <summary>
        /// Category values not listed fall back to the enum name, so every category still gets some
        /// label.
        /// </summary>
        private static string GetHelpCategoryLabel(AppHelpCategory category)
        {
            return category switch
            {
                AppHelpCategory.GettingStarted => MelroliaLabels.Category_GettingStarted,
                AppHelpCategory.Basics => MelroliaLabels.Category_Basics,
                AppHelpCategory.ItemsInventory => MelroliaLabels.Category_ItemsInventory,
                AppHelpCategory.SalesInvoices => MelroliaLabels.Category_SalesInvoices,
                AppHelpCategory.Purchases => MelroliaLabels.Category_Purchases,
                AppHelpCategory.Accounts => MelroliaLabels.Category_Accounts,
                AppHelpCategory.ProjectsCostCenters => MelroliaLabels.Category_ProjectsCostCenters,
                AppHelpCategory.AdvancedAccounting => MelroliaLabels.Category_AdvancedAccounting,
                AppHelpCategory.Reports => MelroliaLabels.Category_Reports,
                AppHelpCategory.Maintenance => MelroliaLabels.Category_Maintenance,
                AppHelpCategory.HomeTabQuickActions => MelroliaLabels.Category_HomeTabQuickActions,
                _ => category.ToString()
            };
        }

        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the ElementHost is released in
            // FormClosed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the 1200x720 base size, the form Name used for the permission check, and
        /// right-to-left text with mirrored layout.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 720);
            this.Name = "FrmAppGuide";
            this.Text = MelroliaStatusTexts.GuideFormTitle;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
        }

        private void FrmAppGuide_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The WPF child is detached before the host is disposed.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            // Pending state is copied and cleared before opening, so a later close cannot replay
            // the same request.
            NavTarget target = _pendingOpen;
            var owner = _pendingOwner ?? Form.ActiveForm;
            _pendingOpen = null;
            _pendingOwner = null;
            if (target == null)
                return;

            ExecuteGuideTopicOpen(target, owner);
        }
    }
}
