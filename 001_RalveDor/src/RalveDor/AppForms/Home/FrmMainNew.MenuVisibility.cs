/*
 * Builds and maintains the main window's side accordion menu, status-bar labels and fiscal-year
 * picker for this partial form class. The constructor applies the skin, builds and styles the
 * accordion, wires events and sync settings, and leaves the rest of the loading to the Shown
 * event. Menu elements carry a permission key in Tag. ApplyMenuEnablement enables elements by that
 * key, then ApplyMenuPermissionVisibility hides denied leaves, recording each element's first-seen
 * visibility in _navBaselineVisibility so that later passes and RestoreMenuVisibility can return
 * to it. The fiscal-year lookup is filled under a _fillingFY guard so OnFiscalYearChanged ignores
 * changes made by code, and two error helpers either show a warning or log the error and show its
 * log reference.
 */
using App;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using ItemEditor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Alerts;
using RalveDor.AppClasses.NotificationCenter;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Srep;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.Launcher;
using RalveDor.Classes;
using RalveDor.Java_GUIS.الصندوق_والبنك;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : XtraForm, IMelroliaMainWindow, IMainNavigationHost
    {
        private readonly DatabaseAccess dbAccess = new DatabaseAccess();
        private readonly ClsMain xClsMain = ClsMain.Instance;
        /// <summary>
        /// Used only to turn the current cost-center id into the branch name shown in the status
        /// bar.
        /// </summary>
        private readonly CostCenter xCostCenter = new CostCenter();
        private readonly Timer _clockTimer = new Timer();
        /// <summary>
        /// DefaultExt makes the dialog append .sql when the user types a file name without an
        /// extension.
        /// </summary>
        private readonly SaveFileDialog _saveFileDialog = new SaveFileDialog
        {
            Filter = "SQL Backup File (*.sql)|*.sql",
            Title = "غوردن BC ßn ÖMْSêٍBáêP",
            DefaultExt = "sql"
        };
        private RalveDor.AppClasses.Notifications.NotificationSnapshot _notificationSnapshot = new RalveDor.AppClasses.Notifications.NotificationSnapshot();
        private bool _cloakOnHandleCreated = true;
        /// <summary>
        /// Holds each element's Visible value as it was the first time the permission pass met it,
        /// before any filtering, so a later pass can show an item again once permission is granted,
        /// and a failed pass can be undone.
        /// </summary>
        private readonly Dictionary<DevExpress.XtraBars.Navigation.AccordionControlElement, bool> _navBaselineVisibility = new Dictionary<DevExpress.XtraBars.Navigation.AccordionControlElement, bool>();

        public FrmMainNew()
        {
            InitializeComponent();
            Text = "داقق يو - إصدار " + AppClasses.SystemTools.AppVersionInfo.Version;

            KeyPreview = true;
            MelroliaAppIcon.Apply(this);

            ApplySkin();
            ConfigureAccordion();

            BuildAccordionMenu();

            InitializeClockTimer();
            WireEvents();

            RalveDor.AppClasses.Sync.MelroliaSyncSettings.Load();
            RalveDor.AppClasses.Sync.MelroliaSyncSettings.ApplyRuntimeMode();

            ApplyAccordionFonts();

            // إخفاء الأزرار القديمة من الشريط العلوي
            UpdateTopBarVisibility();

            CreateNotificationButton();

            // Removing the handler before adding it keeps OnFormLoad from being attached twice, so
            // each Shown event runs it once.
            Shown -= OnFormLoad;
            Shown += OnFormLoad;
        }

        /// <summary>
        /// Takes the router's quick actions and gives each one its tab icon. A blank short caption
        /// is replaced by ResolveText on the key and caption, and the list is sorted ordinally, by
        /// code point rather than culture. On any failure the error is logged and an empty list is
        /// returned, so the home tab gets no actions instead of an exception.
        /// </summary>
        private List<FrmHomeTab.QuickActionDef> GetQuickActionDefs()
        {
            try
            {
                List<FrmHomeTab.QuickActionDef> defs = NavigationRouter.GetQuickActions();
                foreach (FrmHomeTab.QuickActionDef d in defs)
                {
                    d.Icon = GetTabIcon(d.Key);
                    if (string.IsNullOrWhiteSpace(d.ShortCaption))
                        d.ShortCaption = ResolveText(d.Key, d.Caption);
                }
                return defs.OrderBy(x => x.ShortCaption, StringComparer.Ordinal).ToList();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "GetRecommendedQuickActions", FormName, null, "تعذر تحميل الإجراءات السريعة.");
                return new List<FrmHomeTab.QuickActionDef>();
            }
        }

        /// <summary>
        /// A null or blank skin setting leaves the current skin untouched.
        /// </summary>
        private void ApplySkin()
        {
            string skinName = AppSettings2.Default.UiSkinName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(skinName))
                return;

            try
            {
                DevExpress.LookAndFeel.UserLookAndFeel.Default.SetSkinStyle(skinName);
            }
            catch (Exception)
            {
                // If SetSkinStyle throws, assigning SkinName is tried instead, and if that also
                // fails the error is dropped and the current skin stays.
                try
                {
                    DevExpress.LookAndFeel.UserLookAndFeel.Default.SkinName = skinName;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Bold at exactly 11 or 9.5 points returns the shared group or item font. Any other size
        /// or style builds a new Font in the app font family, so (9.5f) reuses the item font while
        /// (9.5f, FontStyle.Regular) or (9.4f) allocates a new one.
        /// </summary>
        private Font GetAccordionFont(float sizeEm, FontStyle style = FontStyle.Bold)
        {
            if (style == FontStyle.Bold)
            {
                if (sizeEm == 11f) return AccordionMenuGroupFont;
                if (sizeEm == 9.5f) return AccordionMenuItemFont;
            }

            return new Font(UiLocale.AppFontFamily, sizeEm, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Sends the name and text of every named accordion element to the nav catalog, which
        /// returns one line for each difference. A single warning holding the count and all lines
        /// is logged only when at least one difference comes back.
        /// </summary>
        private void LogClassicMenuDriftWarning()
        {
            try
            {
                List<string> drift = MelroliaNavCatalog.DescribeClassicMenuDrift(
                    EnumerateElements()
                        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                        .Select(x => new KeyValuePair<string, string>(x.Name, x.Text))
                        .ToList());
                if (drift.Count == 0)
                    return;

                MelroliaErrorHandling.LogWarning(
                    "فروق بين مستندات القوائم الكلاسيكية وكتالوج nav_id (" + drift.Count.ToString() + "):" + Environment.NewLine + string.Join(Environment.NewLine, drift),
                    MelroliaErrorCategory.Ui,
                    MelroliaErrorHandling.MethodName(),
                    "FrmMainNew",
                    sourceService: MelroliaErrorHandling.DefaultModuleId);
            }
            catch (Exception)
            {
                // لا نُفشل فتح النافذة الرئيسية بسبب السجل
            }
        }

        /// <summary>
        /// Runs only when the business type shows the sector group. It builds a group of three
        /// inventory items whose Tag nav keys are later used by the permission pass. The group goes
        /// right after aceGroupWarehouses, so with warehouses at index 4 it lands at 5, or at the
        /// end when that group is absent.
        /// </summary>
        private void AddSectorGroupMenu()
        {
            try
            {
                if (!MelroliaBusinessTypeService.IsSectorGroupVisible(MelroliaModuleBootstrap.ModuleId))
                    return;

                AccordionControlElement root = new AccordionControlElement { Style = DevExpress.XtraBars.Navigation.ElementStyle.Group, Name = "grpWarehousesSector", Text = "المخازن والجرد" };
                root.ImageOptions.SvgImage = LoadRestaurantGroupIcon();
                AccordionControlElement itemStandardInventory = new AccordionControlElement { Style = DevExpress.XtraBars.Navigation.ElementStyle.Item, Name = "aceItemWarehousesStandardInventory", Text = "جرد المخزن الفعلي", Tag = NavKeys.WaReInventoryWarehouse };
                AccordionControlElement itemFreshInventory = new AccordionControlElement { Style = DevExpress.XtraBars.Navigation.ElementStyle.Item, Name = "aceItemWarehousesFreshInventory", Text = "جرد الأطعمة الطازجة", Tag = NavKeys.WaReInventoryFreshFood };
                AccordionControlElement itemFuelInventory = new AccordionControlElement { Style = DevExpress.XtraBars.Navigation.ElementStyle.Item, Name = "aceItemWarehousesFuelInventory", Text = "جرد الوقود", Tag = NavKeys.WaReInventoryFuel };

                root.Elements.Add(itemStandardInventory);
                root.Elements.Add(itemFreshInventory);
                root.Elements.Add(itemFuelInventory);

                AccordionControlElement hostGroup = accordionControl1.Elements.OfType<AccordionControlElement>().FirstOrDefault(x => x.Name == "aceGroupWarehouses");
                int insertIndex = hostGroup != null ? accordionControl1.Elements.IndexOf(hostGroup) + 1 : accordionControl1.Elements.Count;
                accordionControl1.Elements.Insert(insertIndex, root);
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MelroliaErrorHandling.MethodName(), MelroliaErrorHandling.MethodName());
            }
        }

        /// <summary>
        /// Does nothing when aceGroupAssetManagement already exists, so repeated calls do not add a
        /// second group.
        /// </summary>
        private void AddAssetMenuGroup()
        {
            try
            {
                if (accordionControl1.Elements.OfType<AccordionControlElement>().Any(x => x.Name == "aceGroupAssetManagement"))
                    return;

                AccordionControlElement hostGroup = accordionControl1.Elements.OfType<AccordionControlElement>().FirstOrDefault(x => x.Name == "aceGroupWarehouses");

                (AccordionControlElement Item, string Title)[] editableItems = new (AccordionControlElement Item, string Title)[]
                {
                    (navBarItemAssetCards, "بطاقات الأصول"),
                    (navBarItemDepreciationRun, "تنفيذ الإهلاك الدوري"),
                    (navBarItemAssetDisposal, "التصرف في الأصول")
                };

                // The three designer items are taken out of the warehouses group before being
                // renamed and placed in the new group, so they are not listed in both. Null items
                // are skipped here.
                foreach ((AccordionControlElement Item, string Title) item in editableItems)
                {
                    if (item.Item == null)
                        continue;

                    if (hostGroup != null && hostGroup.Elements.IndexOf(item.Item) >= 0)
                        hostGroup.Elements.Remove(item.Item);

                    item.Item.Text = item.Title;
                }

                // Each created leaf gets a nav key in Tag so the permission passes can enable or
                // hide it like the designer items.
                _navBarItemAssetClasses = CreateLeafElement("aceItemAssetClasses", "فئات الأصول والعمر الإنتاجي");
                _navBarItemAssetClasses.Tag = NavKeys.AssetClasses;

                _navBarItemAssetEvents = CreateLeafElement("aceItemAssetEvents", "دفاتر الأحداث والتكاليف");
                _navBarItemAssetEvents.Tag = NavKeys.AssetEvents;

                _navBarItemAssetImpairment = CreateLeafElement("aceItemAssetImpairment", "الخسائر الدفترية / الانخفاض");
                _navBarItemAssetImpairment.Tag = NavKeys.AssetImpairment;

                _navBarItemAssetRegister = CreateLeafElement("aceItemAssetRegister", "سجل الأصول");
                _navBarItemAssetRegister.Tag = NavKeys.AssetRegister;

                _navBarItemAssetReconciliation = CreateLeafElement("aceItemAssetReconciliation", "تسوية الحسابات");
                _navBarItemAssetReconciliation.Tag = NavKeys.AssetReconciliation;

                _navBarItemDepreciationForecast = CreateLeafElement("aceItemDepreciationForecast", "توقعات الإهلاك (Forecast)");
                _navBarItemDepreciationForecast.Tag = NavKeys.DepreciationForecast;

                AccordionControlElement groupAssetManagement = CreateGroupElement(
                    "aceGroupAssetManagement",
                    "إدارة الأصول والإهلاك",
                    ImageResources.electronics_tv,
                    new AccordionControlElement[]
                    {
                        navBarItemAssetCards,
                        _navBarItemAssetClasses,
                        _navBarItemAssetEvents,
                        navBarItemDepreciationRun,
                        _navBarItemAssetImpairment,
                        navBarItemAssetDisposal,
                        _navBarItemAssetRegister,
                        _navBarItemAssetReconciliation,
                        _navBarItemDepreciationForecast
                    });

                // The group is inserted at the warehouses group's own index, so it lands before
                // that group: with warehouses at 4 the new group takes 4 and warehouses moves to
                // 5.
                int insertIndex = hostGroup != null
                    ? accordionControl1.Elements.IndexOf(hostGroup)
                    : accordionControl1.Elements.Count;

                accordionControl1.Elements.Insert(insertIndex, groupAssetManagement);
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MelroliaErrorHandling.MethodName(), MelroliaErrorHandling.MethodName());
            }
        }

        /// <summary>تصفية قوائم التنقل حسب صلاحيات المستخدم.</summary>
        private void ApplyMenuEnablement()
        {
            foreach (AccordionControlElement item in EnumerateElements().Where(x => x != null))
            {
                // The AI chat, guides and support center stay enabled whatever the user's
                // permissions.
                if (item == navBarItemAiChat || item == navBarItemAppGuide
                    || item == navBarItemReportsGuide || item == navBarItemSupportCenter)
                {
                    item.Enabled = true;
                    continue;
                }

                // Locked setup elements are shown and enabled only while developer tools are
                // unlocked, and their permission keys are not consulted.
                if (IsLockedSetupElement(item))
                {
                    item.Visible = _developerToolsUnlocked;
                    item.Enabled = _developerToolsUnlocked;
                    continue;
                }

                string permission = item.Tag?.ToString();
                // Elements with no Tag, such as the created groups, keep their current Enabled
                // state.
                if (string.IsNullOrWhiteSpace(permission))
                    continue;

                item.Enabled = PermissionUI.CheckUserPermission(permission);
            }

            // Visibility is filtered only after enablement, so both use the same Tag keys in one
            // pass.
            ApplyMenuPermissionVisibility();
        }

        /// <summary>
        /// إخفاء صفوف القوائم بالكامل ما لم يكن للمستخدم صلاحية التنقل/فتح الميزة.
        /// </summary>
        private void ApplyMenuPermissionVisibility()
        {
            try
            {
                foreach (AccordionControlElement leaf in EnumerateElements().Where(x => x != null))
                {
                    // The baseline is recorded only on the first visit, before any change, so
                    // later calls never capture a state that permissions have already hidden.
                    if (!_navBaselineVisibility.ContainsKey(leaf))
                        _navBaselineVisibility[leaf] = leaf.Visible;

                    // Locked setup elements and the always-available help items are left to
                    // ApplyMenuEnablement.
                    if (IsLockedSetupElement(leaf))
                        continue;

                    if (leaf == navBarItemAiChat || leaf == navBarItemAppGuide
                        || leaf == navBarItemReportsGuide || leaf == navBarItemSupportCenter)
                        continue;

                    string permission = leaf.Tag?.ToString();
                    if (string.IsNullOrWhiteSpace(permission))
                        continue;

                    // A leaf is shown only if it was visible at baseline and the permission check
                    // passes, so a leaf hidden from the start stays hidden even when permission is
                    // granted.
                    leaf.Visible = _navBaselineVisibility[leaf] && PermissionUI.CheckUserPermission(permission);
                }

                // Top-level groups are judged after every leaf has been set, and a group with no
                // visible leaf anywhere below it is hidden.
                foreach (AccordionControlElement sectionGroup in accordionControl1.Elements)
                {
                    if (sectionGroup == null || sectionGroup.Style != DevExpress.XtraBars.Navigation.ElementStyle.Group)
                        continue;

                    sectionGroup.Visible = HasVisibleLeafItem(sectionGroup);
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged as a security issue, and the baseline is restored
                // so the menu is not left partly filtered. An ObjectDisposedException during that
                // restore is ignored.
                HandleException(ex, MelroliaErrorCategory.Security, MelroliaErrorHandling.MethodName(), "ApplyGroupAndSectionVisibility");

                try
                {
                    RestoreMenuVisibility();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Returns each recorded element, except locked setup ones, to its baseline visibility,
        /// then makes every top-level group visible. Elements never recorded by the permission pass
        /// are not touched.
        /// </summary>
        private void RestoreMenuVisibility()
        {
            foreach (KeyValuePair<AccordionControlElement, bool> kvp in _navBaselineVisibility)
            {
                if (kvp.Key == null || IsLockedSetupElement(kvp.Key))
                    continue;

                kvp.Key.Visible = kvp.Value;
            }

            if (accordionControl1 == null)
                return;

            foreach (AccordionControlElement sectionGroup in accordionControl1.Elements)
            {
                if (sectionGroup != null && sectionGroup.Style == DevExpress.XtraBars.Navigation.ElementStyle.Group)
                    sectionGroup.Visible = true;
            }
        }

        /// <summary>
        /// Searches depth first and returns true at the first visible Item-style element. A hidden
        /// child hides its whole subtree from the search. For example, a group holding hidden item
        /// A and a visible subgroup with visible item B returns true through the recursion, while
        /// null or empty parents return false.
        /// </summary>
        private bool HasVisibleLeafItem(AccordionControlElement parent)
        {
            if (parent == null)
                return false;

            foreach (AccordionControlElement child in parent.Elements)
            {
                if (child == null || !child.Visible)
                    continue;

                if (child.Style == DevExpress.XtraBars.Navigation.ElementStyle.Item)
                    return true;

                if (HasVisibleLeafItem(child))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// إعادة تطبيق صلاحيات شجرة التنقل الجانبية على الشاشة الرئيسية الحالية بدون إعادة فتح FrmMain.
        /// </summary>
        public void ReapplyNavPermissionVisibility()
        {
            try
            {
                ApplyMenuEnablement();
                if (_homeWelcomeTab != null && !_homeWelcomeTab.IsDisposed)
                    _homeWelcomeTab.SetAvailableQuickActions(GetQuickActionDefs());
            }
            catch (Exception ex)
            {
                HandleException(
                    ex,
                    MelroliaErrorCategory.Security,
                    MelroliaErrorHandling.MethodName(),
                    "ReapplyNavPermissionVisibility");
            }
        }

        private void RefreshUserInfoLabels()
        {
            try
            {
                // تحديث العناصر في الشريط السفلي
                lblUser.Text = "ط§ظ„ظ…ظˆط¸ظپ: " + (AppSettings2.Default.CurrUserFullName ?? AppSettings2.Default.CurrUserName ?? "ظ…ط³طھط®ط¯ظ…");
                lblCompany.Text = "ط§ظ„ط´ط±ظƒط©: " + (AppSettings2.Default.ComName ?? "");
                lblBranch.Text = "ط§ظ„ظپط±ط¹: " + (xCostCenter.GetCostCenterNameById(AppSettings2.Default.CurrentCostCenterID) ?? "");
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MelroliaErrorHandling.MethodName(), "SetUserLoggedParameters");
            }
        }

        private void LoadFiscalYearLookup()
        {
            try
            {
                FiscalYear fy = new FiscalYear();
                DataTable dt = fy.Data_Get_Years(true);

                // Local helper used by the default-year chain below to check that an id is present
                // in the loaded table.
                bool ExistsForId(int id) => dt.AsEnumerable().Any(r => r.Field<int>("ID") == id);

                if (!dt.Columns.Contains("FyStatus"))
                    dt.Columns.Add("FyStatus", typeof(string));

                // FyLabel is an expression column copying FyStatus, so the displayed text follows
                // whatever status each row is given.
                if (!dt.Columns.Contains("FyLabel"))
                    dt.Columns.Add("FyLabel", typeof(string), "[FyStatus]");

                foreach (DataRow row in dt.Rows)
                {
                    row["FyStatus"] = Convert.ToBoolean(row["FyClosed"]) ? "O" : "C";
                }

                // Set before the data source and edit value are assigned so OnFiscalYearChanged
                // ignores these changes, and cleared in finally even if loading throws.
                _fillingFY = true;
                lookUpFiscalYear.Properties.DataSource = dt;
                lookUpFiscalYear.Properties.DisplayMember = "FyLabel";
                lookUpFiscalYear.Properties.ValueMember = "ID";
                lookUpFiscalYear.Properties.NullText = "-- اختر سنة مالية --";
                lookUpFiscalYear.Properties.Columns.Clear();
                lookUpFiscalYear.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Name", "اسم السنة المالية") { Width = 150 });
                lookUpFiscalYear.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("FyStatus", "الحالة") { Width = 80 });
                lookUpFiscalYear.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
                // The popup lists at most 10 rows and scrolls beyond that.
                lookUpFiscalYear.Properties.DropDownRows = Math.Min(10, dt.Rows.Count);
                lookUpFiscalYear.Properties.PopupWidth = 260;

                int active = AppSettings2.Default.ActiveFiscalYearID;
                int today = fy.TryGetTodayFiscalYearId();
                int resolvedContext = MelroliaFiscalYearContext.Resolve();

                // Picks the first match in order: a positive resolved context present in the
                // table, today's year, the saved active year, the first row with FyClosed false,
                // then the first row, else 0. For example, with context 0 and today's id 7
                // present, 7 is chosen.
                int defaultId =
                    resolvedContext > 0 && dt.AsEnumerable().Any(r => r.Field<int>("ID") == resolvedContext) ? resolvedContext :
                    ExistsForId(today) ? today :
                    ExistsForId(active) ? active :
                    dt.AsEnumerable().Any(r => r.Field<bool>("FyClosed") == false) ? dt.AsEnumerable().First(r => r.Field<bool>("FyClosed") == false).Field<int>("ID") :
                    dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["ID"]) : 0;

                // When the table is empty and 0 results, nothing is selected and the fiscal-year
                // context is left unchanged.
                if (defaultId > 0)
                {
                    lookUpFiscalYear.EditValue = defaultId;
                    MelroliaFiscalYearContext.SetActiveFiscalYear(defaultId);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Database, MelroliaErrorHandling.MethodName(), "GetLastFiscalYear");
            }
            finally
            {
                _fillingFY = false;
            }
        }


        /// <summary>
        /// Reloads the year rows into the lookup configured by LoadFiscalYearLookup and reselects
        /// the saved active year only if it still exists. Any exception is discarded, and finally
        /// still clears _fillingFY.
        /// </summary>
        internal void RefreshFiscalYears()
        {
            try
            {
                FiscalYear fy = new FiscalYear();
                DataTable dt = fy.Data_Get_Years(true);

                if (!dt.Columns.Contains("FyStatus"))
                    dt.Columns.Add("FyStatus", typeof(string));
                if (!dt.Columns.Contains("FyLabel"))
                    dt.Columns.Add("FyLabel", typeof(string), "[FyStatus]");

                foreach (DataRow row in dt.Rows)
                    row["FyStatus"] = Convert.ToBoolean(row["FyClosed"]) ? "O" : "C";

                _fillingFY = true;
                lookUpFiscalYear.Properties.DataSource = dt;
                // Max keeps the popup at least one row high even when no years come back.
                lookUpFiscalYear.Properties.DropDownRows = Math.Min(10, Math.Max(1, dt.Rows.Count));

                int active = AppSettings2.Default.ActiveFiscalYearID;
                if (active > 0 && dt.AsEnumerable().Any(r => r.Field<int>("ID") == active))
                    lookUpFiscalYear.EditValue = active;

                RefreshHeaderLabels();
            }
            catch
            {
            }
            finally
            {
                _fillingFY = false;
            }
        }


        /// <summary>
        /// Skips changes made while the lookup is being filled.
        /// </summary>
        private void OnFiscalYearChanged(object sender, EventArgs e)
        {
            if (_fillingFY)
                return;

            // EditValue is formatted to text and parsed, so a null or non-numeric value becomes 0,
            // which clears the saved active year instead of setting a context.
            if (!int.TryParse($"{lookUpFiscalYear.EditValue}", out int id))
                id = 0;

            if (id > 0)
                MelroliaFiscalYearContext.SetActiveFiscalYear(id);
            else
                AppSettings2.Default.ActiveFiscalYearID = 0;

            RefreshHeaderLabels();
        }

        /// <summary>
        /// Does nothing while the label is missing or hidden, and writes the time in invariant
        /// 24-hour format.
        /// </summary>
        private void UpdateClock()
        {
            if (lblClock == null || !lblClock.Visible)
                return;

            lblClock.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private void ShowInfoMessage(string message)
        {
            xClsMain.ShowAlert(message);
        }

        private void ShowValidationMessage(string message)
        {
            xClsMain.ShowValidationAlert(message);
        }

        private void ShowErrorMessage(string message)
        {
            xClsMain.ShowErrorAlert(message);
        }

        /// <summary>
        /// Defaults to a Yes/No question box and returns the button the user pressed.
        /// </summary>
        private DialogResult ConfirmAction(string message, string title = "تأكيد", MessageBoxButtons buttons = MessageBoxButtons.YesNo, MessageBoxIcon icon = MessageBoxIcon.Question)
        {
            return MessageBox.Show(message, title, buttons, icon);
        }

        /// <summary>
        /// Exceptions that count as user-facing validation are shown as a warning with a friendly
        /// message and are not logged. All others are logged with the category, operation and
        /// optional context, and the returned reference is shown with the message.
        /// </summary>
        private void HandleException(
            Exception ex,
            MelroliaErrorCategory category,
            string operation,
            string uiMessage,
            bool includeDetails = false,
            MelroliaErrorSeverity severity = MelroliaErrorSeverity.Error,
            string contextJson = null)
        {
            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MelroliaErrorHandling.PresentToUser(
                    xClsMain,
                    MelroliaErrorHandling.ToUserFriendlyMessage(ex, uiMessage, MelroliaErrorCategory.Validation),
                    errorToken: null,
                    severity: MelroliaErrorSeverity.Warning,
                    showDetails: includeDetails);
                return;
            }

            string logReference = MelroliaErrorHandling.LogException(
                ex,
                category,
                operation,
                FormName,
                sourceService: null,
                userMessage: uiMessage,
                entityRef: contextJson,
                severity: severity);

            MelroliaErrorHandling.PresentToUser(xClsMain, uiMessage, logReference, severity, includeDetails);
        }

        private void ReportError(
            string source,
            MelroliaErrorCategory category,
            string operation,
            string uiMessage,
            MelroliaErrorSeverity severity = MelroliaErrorSeverity.Warning,
            bool includeDetails = false)
        {
            // Only levels at or above Warning are logged. Lower levels are shown with an empty log
            // reference.
            string logReference = severity >= MelroliaErrorSeverity.Warning
                ? MelroliaErrorHandling.LogError(source, category, operation, FormName, sourceService: null, userMessage: uiMessage)
                : string.Empty;

            MelroliaErrorHandling.PresentToUser(xClsMain, uiMessage, logReference, severity, includeDetails);
        }
    }
}
