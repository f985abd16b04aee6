/*
 * Builds a right-to-left WPF settings screen from a list of sections, where each section carries a
 * builder delegate that produces its panel. The constructor stores the caller's permission flags
 * and callbacks and substitutes fallbacks for any that are null. InitializeSurface must run after
 * construction: it registers the sections, builds the layout, refreshes the statistics and applies
 * an empty search filter, and any exception goes to LogAndShowError. Several builders host child
 * surfaces and collect their dirty trackers in _embeddedTrackers. OpenScreenByKey routes a screen
 * key to the embedded print center, to a matching section, or out to the caller's openScreen
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using App;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemEditor;
using Localization2;

namespace RalveDor.AppForms.Settings
{
    public partial class SystemSettingsWpfSurface : UserControl
    {
        /// <summary>
        /// Set once in the constructor and passed to child surfaces such as the posting rules
        /// panel.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Controls whether the toggle rows and the mobile gateway panel are editable, and it can
        /// also make the print center editable when its own permission record says it may not edit.
        /// </summary>
        private readonly bool _canEditPolicies;
        private readonly bool _hasSeniorPermission;
        private readonly Func<string, bool> _canViewScreen;
        private readonly Action<string> _openScreen;
        private readonly Func<string, bool> _requireSupervisorPin;
        private readonly Func<bool> _runBackup;
        private readonly Func<string, string, bool> _confirm;
        /// <summary>
        /// Tracks unsaved changes made on this surface itself. Changes made inside embedded child
        /// surfaces are tracked separately in _embeddedTrackers.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(UiStrings.aTS());
        /// <summary>
        /// Filled by the section builders that expose a child Tracker: company info, posting rules,
        /// cash flow rules, POS terminals and payment cards. BuildSections clears the list so a
        /// rebuild does not keep trackers of discarded panels.
        /// </summary>
        private readonly List<MelroliaDirtyTracker> _embeddedTrackers = new List<MelroliaDirtyTracker>();
        public MelroliaDirtyTracker Tracker => _tracker;
        private readonly Dictionary<TextBox, string> _textMemory = new Dictionary<TextBox, string>();
        private readonly HashSet<TextBox> _editedBoxes = new HashSet<TextBox>();
        private readonly List<SettingsSection> _sections = new List<SettingsSection>();
        private StackPanel _navPanel;
        private ColumnDefinition _navColDef;
        private ContentControl _contentHost;
        private WrapPanel _statsPanel;
        private Border _warningBar;
        private TextBlock _warningText;
        private Border _topHealthBadge;
        private TextBlock _topHealthText;
        private TextBox _settingsSearchBox;
        /// <summary>
        /// Assigned only by BuildPrintCenterPanel and reset to null by BuildSections.
        /// OpenScreenByKey reaches it through a null-conditional call, so the tab selection is
        /// skipped while it is null.
        /// </summary>
        private PrintCenterWpfSurface _embeddedPrintCenter;
        private TextBlock _searchHint;
        private ScrollViewer _contentScroll;
        private TextBlock _statPolicyValue;
        private TextBlock _statLockValue;
        private TextBlock _statMissingValue;
        private TextBlock _statLastChangeValue;
        private FrameworkElement _statPolicyCard;
        private FrameworkElement _statLockCard;
        private FrameworkElement _statLastChangeCard;
        private Button _activeNavButton;
        private bool _screenPermissionFailureLogged;

        private TextBox _txtPct1;
        private TextBox _txtPct2;
        private TextBox _txtPct3;
        private TextBox _txtPct4;

        // Notifications
        private ComboBox _cboWaProviderMode;
        private ComboBox _cboWaGatewayFormat;
        private TextBox _txtWaGatewayUrl;
        private PasswordBox _pwdWaGatewayToken;
        private TextBox _txtWaPhoneId;
        private TextBox _txtWaVersion;
        private PasswordBox _pwdWaToken;
        private TextBox _txtDefaultCountry;
        private TextBox _txtWaBulkDelayMs;
        private TextBox _txtWaDailyCap;
        private TextBlock _lblWaState;

        // Appearance
        private ComboBox _cboSkin;
        private bool _saveSucceededInClick;
        private bool _statsRefreshFailureLogged;

        private ComboBox _cboPolicy;
        private TextBox _txtReason;
        private TextBlock _policyStateText;
        private TextBox _txtVatRate;
        private ToggleButton _chkVatInclusive;

        private bool _businessTypesEditingExpanded;
        private bool _extraRefreshing;

        private TextBlock _engineStateText;
        private TextBox _txtTolerance;

        // Inventory: suspense (misc) account
        private TextBlock _suspenseBalanceText;
        private MelroliaAccountLookup _cboSuspenseDest;
        private bool _suspenseDestLoaded;
        private TextBox _txtSuspenseReason;
        // Checkboxes per accounting family and last-known state
        private readonly Dictionary<string, CheckBox> _extraFamilyChecks =
            new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        private readonly Dictionary<string, TextBlock> _extraFamilyNotes =
            new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _extraFamilyChoice =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// These sets are not readonly, unlike the dictionaries above, so the whole set can be
        /// replaced rather than only edited in place.
        /// </summary>
        private ISet<string> _extraSaved = new HashSet<string>(StringComparer.Ordinal);
        private ISet<string> _extraFromType = new HashSet<string>(StringComparer.Ordinal);
        private ISet<string> _extraFromModules = new HashSet<string>(StringComparer.Ordinal);
        private ISet<string> _extraLockedInUse = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Null callbacks are replaced with fallbacks. A missing canViewScreen lets every screen be
        /// viewed, a missing requireSupervisorPin always passes, a missing runBackup reports false,
        /// and a missing confirm always answers yes. No layout is built here; the caller must run
        /// InitializeSurface afterwards.
        /// </summary>
        public SystemSettingsWpfSurface(
            int userId,
            bool canEditPolicies,
            bool hasSeniorPermission,
            Func<string, bool> canViewScreen,
            Action<string> openScreen,
            Func<string, bool> requireSupervisorPin,
            Func<bool> runBackup,
            Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canEditPolicies = canEditPolicies;
            _hasSeniorPermission = hasSeniorPermission;
            _canViewScreen = canViewScreen ?? (_ => true);
            _openScreen = openScreen ?? (_ => { });
            _requireSupervisorPin = requireSupervisorPin ?? (_ => true);
            _runBackup = runBackup ?? (() => false);
            _confirm = confirm ?? ((_, __) => true);
            // Lays out the whole control and its children from right to left.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            // The load and unload handlers are attached here, but neither of them builds the
            // section list.
            Loaded += OnSettingsLoaded;
            Unloaded += OnSettingsUnloaded;
        }

        /// <summary>
        /// The four steps run in order. Sections must exist before the layout that shows them, and
        /// the statistics are refreshed before the empty filter runs. If a step throws, the
        /// remaining steps are skipped and the error is logged and shown rather than passed to the
        /// caller.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                BuildSections();
                BuildLayout();
                RefreshStatistics();
                ApplySearchFilter(string.Empty);
            }
            catch (Exception ex)
            {
                LogAndShowError(ex, MelroliaErrorCategory.Ui, UiStrings.hCM(), UiStrings.hCm(), UiStrings.aiJ());
            }
        }

        /// <summary>
        /// Registers sections in the order of the calls below. Sections whose visibility check
        /// fails are simply not added. The method can be called again, because it first clears the
        /// section list, the embedded trackers and the print center reference.
        /// </summary>
        private void BuildSections()
        {
            _sections.Clear();
            _embeddedTrackers.Clear();
            _embeddedPrintCenter = null;

            AddSection(UiStrings.hCN(), UiStrings.hCn(),
                new[] { UiStrings.aiI() }, BuildBusinessTypesPanel, UiStrings.hCO(),
                false, UiStrings.hCo(), false, null);

            // These three checks run once and are reused below, both to decide whether a section
            // is added and to choose the text it shows.
            bool hasTypedInventory = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            bool hasRestaurant = MelroliaBusinessTypeService.IsPosVisible();
            bool hasWeighing = MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aQY());
            // The text varies with hasTypedInventory. When it is true, the section gets hCp()
            // followed by hCQ() and the hCR() text. When it is false, it gets hCQ() alone and
            // hCq().
            AddSection(UiStrings.hCP(), UiStrings.aNx(),
                new[] { UiStrings.aiI() }, BuildCostingAndPoliciesPanel,
                (hasTypedInventory ? UiStrings.hCp() : string.Empty) + UiStrings.hCQ(),
                false, hasTypedInventory ? UiStrings.hCR() : UiStrings.hCq(), false, null);

            // This section and the ones added through the print center section pass true plus
            // their screen key as the last two arguments. All the other sections pass false and
            // null.
            AddSection(UiStrings.Iw(), UiStrings.aNK(),
                new[] { UiStrings.It() }, BuildEmbeddedTrackerPanel, UiStrings.hCr(),
                false, UiStrings.hCS(), true, UiStrings.It());

            AddSection(UiStrings.eD(), UiStrings.aTx(),
                new[] { UiStrings.aex() }, BuildPostingRulesPanel, UiStrings.hCs(),
                false, UiStrings.hCT(), true, UiStrings.aex());

            AddSection(UiStrings.ELY(), UiStrings.HVK(),
                new[] { UiStrings.aif() }, BuildHybridStationPanel, UiStrings.hCt(),
                false, UiStrings.hCU(), true, UiStrings.aif());

            AddSection(UiStrings.hCu(), UiStrings.aTw(),
                new[] { UiStrings.aiI() }, BuildMobileGatewayPanel, UiStrings.hCV(),
                false, UiStrings.hCv(), true, UiStrings.hCW());

            AddSection(UiStrings.ars(), UiStrings.arT(),
                new[] { UiStrings.ahd() }, BuildCashFlowRulesPanel, UiStrings.hCw(),
                false, UiStrings.hCX(), true, UiStrings.ahd());

            // Added only when IsPosVisible returned true.
            if (hasRestaurant)
            {
                AddSection(UiStrings.aQs(), UiStrings.aQT(),
                    new[] { UiStrings.agi() }, BuildPosTerminalsPanel, UiStrings.hCx(),
                    false, UiStrings.hCY(), true, UiStrings.agi());
            }

            if (hasTypedInventory)
            {
                AddSection(UiStrings.anr(), UiStrings.anS(),
                    new[] { UiStrings.agq() }, BuildPaymentCardsPanel, UiStrings.hCy(),
                    false, UiStrings.hCZ(), true, UiStrings.agq());
            }

            // When hasRestaurant is true, hca() is appended to the text and hcb() replaces hcB().
            AddSection(UiStrings.hCz(), UiStrings.aOQ(),
                new[] { UiStrings.aio() }, BuildTemplatePanel,
                UiStrings.hcA() + (hasRestaurant ? UiStrings.hca() : string.Empty),
                false, hasRestaurant ? UiStrings.hcb() : UiStrings.hcB(),
                true, UiStrings.aio());

            // The text is put together in pieces. For example, with hasWeighing true and
            // hasRestaurant false, both conditions hold, so the result is hcC() + hcc() + hcD(),
            // and hcE() is used. With both flags false, the result is only hcC(), and hcd() is
            // used.
            AddSection(UiStrings.aTt(), UiStrings.apk(),
                new[] { UiStrings.aip(), UiStrings.aiI() }, BuildPrintCenterPanel,
                UiStrings.hcC() + (hasRestaurant || hasWeighing ? UiStrings.hcc() : string.Empty) +
                (hasWeighing ? UiStrings.hcD() : string.Empty),
                false, hasWeighing ? UiStrings.hcE() : UiStrings.hcd(),
                true, UiStrings.aip());

            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aMR()))
            {
                AddSection(UiStrings.aKf(), UiStrings.aot(),
                    new[] { UiStrings.aiI() }, BuildCompanyTogglesPanel, UiStrings.hce(),
                    false, UiStrings.hcF(), false, null);
            }

            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.hcf()))
            {
                AddSection(UiStrings.hcG(), UiStrings.aoz(),
                    new[] { UiStrings.aiI() }, BuildNoticePanel, UiStrings.hcg(),
                    false, UiStrings.hcH(), false, null);
            }

            // This uses the same sector key as hasWeighing but runs the check again instead of
            // reusing the local.
            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aQY()))
            {
                AddSection(UiStrings.agb(), UiStrings.cKT(),
                    new[] { UiStrings.aiI() }, BuildServiceChargeSection, UiStrings.hch(),
                    false, UiStrings.hcI(), false, null);
            }

            if (hasTypedInventory)
            {
                AddSection(UiStrings.cVU(), UiStrings.api(),
                    new[] { UiStrings.aiI() }, BuildPricingSection,
                    UiStrings.hci(), false, UiStrings.hcJ(), false, null);
            }

            AddSection(UiStrings.DAe(), UiStrings.aQN(),
                new[] { UiStrings.aiI() }, BuildLeaveSection, UiStrings.hcj(),
                false, UiStrings.hcK(), false, null);

            if (hasTypedInventory)
            {
                AddSection(UiStrings.aGJ(), UiStrings.aoo(),
                    new[] { UiStrings.aiI() }, BuildStockLevelsSection, UiStrings.hck(),
                    false, UiStrings.hcL(), false, null);
            }

            // Both conditions must hold: barcode scales must be visible, and the screen itself
            // must pass IsScreenAvailable.
            if (MelroliaBusinessTypeService.IsBarcodeScalesVisible() && IsScreenAvailable(UiStrings.aGR()))
            {
                AddSection(UiStrings.hcl(), UiStrings.aNx(),
                    new[] { UiStrings.aGR() }, BuildSingleScreenGroup, UiStrings.hcM(),
                    false, UiStrings.hcm(), false, null);
            }

            AddSection(UiStrings.hcN(), UiStrings.anC(),
                new[] { UiStrings.aiI() }, BuildPayrollSection, UiStrings.hcn(),
                false, UiStrings.hcO(), false, null);

            AddSection(UiStrings.hco(), UiStrings.anv(),
                new[] { UiStrings.aiI() }, BuildReceivablesSection, UiStrings.hcP(),
                false, UiStrings.hcp(), false, null);

            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.hcQ()))
            {
                AddSection(UiStrings.GKx(), UiStrings.aOQ(),
                    new[] { UiStrings.aiI() }, BuildInterestSection, UiStrings.hcq(),
                    false, UiStrings.hcR(), false, null);
            }

            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aMS()))
            {
                AddSection(UiStrings.hcr(), UiStrings.eXj(),
                    new[] { UiStrings.aiI() }, BuildRegionalSection, UiStrings.hcS(),
                    false, UiStrings.hcs(), false, null);
            }

            AddSection(UiStrings.anY(), UiStrings.aNq(),
                new[] { UiStrings.aiI() }, BuildContractsSection, UiStrings.hcT(),
                false, UiStrings.hct(), false, null);

            AddSection(UiStrings.hcU(), UiStrings.hcu(),
                new[] { UiStrings.aiI() }, BuildWhatsAppSection, UiStrings.hcV(),
                false, UiStrings.hcv(), false, null);

            // This section lists five screen keys, and BuildMultiScreenGroup builds its content.
            AddSection(UiStrings.hcW(), UiStrings.apx(),
                new[] { UiStrings.aIm(), UiStrings.aIp(), UiStrings.aIn(), UiStrings.aIL(), UiStrings.aIo() },
                BuildMultiScreenGroup, UiStrings.hcw(), false, UiStrings.hcX(), false, null);

            AddSection(UiStrings.hcx(), UiStrings.GGp(),
                new[] { UiStrings.aiI() }, BuildDocumentTogglesPanel, UiStrings.hcY(),
                false, UiStrings.hcy(), false, null);

            AddSection(UiStrings.hcZ(), UiStrings.fdO(),
                new[] { UiStrings.aIz(), UiStrings.Uw(), UiStrings.aiB(), UiStrings.aiq(), UiStrings.aid() },
                BuildDatabasePanel, UiStrings.hcz(), false, UiStrings.hDA(), false, null);

            // This is the last section registered, and it is the only call that passes true as the
            // sixth argument.
            AddSection(UiStrings.hDa(), UiStrings.hDB(),
                new[] { UiStrings.aic(), UiStrings.aie(), UiStrings.aig(), UiStrings.air() },
                BuildBasicPanel,
                UiStrings.hDb(), true, UiStrings.hDC(), false, null);
        }

        /// <summary>
        /// Adds one card for each screen that passes IsScreenAvailable, so the panel can end up
        /// empty. Some cards have extra conditions: the multi-database license, the permission to
        /// create databases, or an unlocked developer session.
        /// </summary>
        private FrameworkElement BuildDatabasePanel()
        {
            StackPanel panel = new StackPanel();
            if (IsScreenAvailable(UiStrings.aIz()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aIz(), UiStrings.EiY(), UiStrings.hDc()));
            }
            // LoadSafe may return null. The null-conditional below then makes multiEnabled false
            // instead of throwing.
            AppConfigService.AppConfigRoot root = AppConfigService.LoadSafe();
            bool multiEnabled = root?.DatabaseProfiles != null
                && LicenseManager2.IsMultiDatabaseAllowed(root.DatabaseProfiles.AllowMultiDatabase);
            if (IsScreenAvailable(UiStrings.aec()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aec(), UiStrings.aeD(), UiStrings.hDD()));
            }
            if (multiEnabled && IsScreenAvailable(UiStrings.Uw()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.Uw(), UiStrings.aTy(), UiStrings.hDd()));
            }
            // The && operator short-circuits, so CanCreateDatabases is only reached when
            // multiEnabled is true, and root is then non-null.
            if (multiEnabled && AppConfigService.CanCreateDatabases(root)
                && IsScreenAvailable(UiStrings.aiB()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aiB(), UiStrings.akq(), UiStrings.hDE()));
            }
            // Three conditions must all hold: the user is an administrator, the developer session
            // is unlocked, and the screen is available.
            if (PermissionService.IsCurrentUserAdministrator && MelroliaDeveloperGate.IsSessionUnlocked
                && IsScreenAvailable(UiStrings.aiq()))
            {
                // The same screen key gets one of two text pairs, depending on whether the
                // first-run status reports Completed.
                if (!MelroliaFirstRunService.GetStatus().Completed)
                {
                    panel.Children.Add(BuildScreenCard(UiStrings.aiq(),
                        UiStrings.hDe(),
                        UiStrings.hDF()));
                }
                else
                {
                    panel.Children.Add(BuildScreenCard(UiStrings.aiq(),
                        UiStrings.eFF(),
                        UiStrings.hDf()));
                }
            }
            if (IsScreenAvailable(UiStrings.aid()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aid(), UiStrings.aiE(), UiStrings.hDG()));
            }
            if (IsScreenAvailable(UiStrings.aif()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aif(), UiStrings.aiG(), UiStrings.hDg()));
            }
            return panel;
        }

        /// <summary>
        /// Adds up to four cards, one for each of the section's screen keys that passes
        /// IsScreenAvailable.
        /// </summary>
        private FrameworkElement BuildBasicPanel()
        {
            StackPanel panel = new StackPanel();
            if (IsScreenAvailable(UiStrings.aic()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aic(), UiStrings.aiD(), UiStrings.hDH()));
            }
            if (IsScreenAvailable(UiStrings.aie()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aie(), UiStrings.akR(), UiStrings.hDh()));
            }
            if (IsScreenAvailable(UiStrings.aig()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.aig(), UiStrings.aih(), UiStrings.hDI()));
            }
            if (IsScreenAvailable(UiStrings.air()))
            {
                panel.Children.Add(BuildScreenCard(UiStrings.air(), UiStrings.hDi(), UiStrings.hDJ()));
            }
            return panel;
        }

        /// <summary>
        /// Resolves a screen key in a fixed order. First come the two print center keys, then any
        /// section whose ScreenKey matches, and finally the external _openScreen callback. All the
        /// comparisons ignore case. Null or whitespace keys do nothing.
        /// </summary>
        private void OpenScreenByKey(string screenKey)
        {
            if (string.IsNullOrWhiteSpace(screenKey))
            {
                return;
            }

            if (string.Equals(screenKey, UiStrings.hDj(), StringComparison.OrdinalIgnoreCase))
            {
                // Both special keys first show the print center section and then select a tab
                // inside it. If that section is not available, only the null-conditional tab call
                // remains, and it is skipped while _embeddedPrintCenter is null.
                OpenSectionByTitle(UiStrings.aTt());
                _embeddedPrintCenter?.SelectRestaurantTab();
                return;
            }

            if (string.Equals(screenKey, UiStrings.hDK(), StringComparison.OrdinalIgnoreCase))
            {
                OpenSectionByTitle(UiStrings.aTt());
                _embeddedPrintCenter?.SelectFinancialTemplateTab();
                return;
            }

            // If several sections share a key, FirstOrDefault picks the first one registered.
            SettingsSection section = _sections.FirstOrDefault(item =>
                string.Equals(item.ScreenKey, screenKey, StringComparison.OrdinalIgnoreCase));
            // If a section matches but is unavailable, control does not stop here. It falls
            // through, and the key goes to the outer callback.
            if (section != null && IsSectionAvailable(section))
            {
                ShowSection(section);
                return;
            }

            // When the constructor received no callback, this is the no-op fallback and nothing
            // opens.
            _openScreen.Invoke(screenKey);
        }

        /// <summary>
        /// Opens a section by its title, ignoring case. If no section matches, or the match is
        /// unavailable, the call does nothing and raises no error.
        /// </summary>
        public void OpenSectionByTitle(string title)
        {
            SettingsSection section = _sections.FirstOrDefault(item =>
                string.Equals(item.Title, title, StringComparison.OrdinalIgnoreCase));
            if (section != null && IsSectionAvailable(section))
            {
                ShowSection(section);
            }
        }

        /// <summary>
        /// Creates the child control with null and true and registers its tracker, so its unsaved
        /// edits are tracked in _embeddedTrackers.
        /// </summary>
        private FrameworkElement BuildEmbeddedTrackerPanel()
        {
            CompanyInfoControl section = new CompanyInfoControl(null, true);
            _embeddedTrackers.Add(section.Tracker);
            return section;
        }

        /// <summary>
        /// A missing permission record counts as no edit right. RefreshStatistics is passed as a
        /// callback so the child can refresh this screen's statistics.
        /// </summary>
        private FrameworkElement BuildPostingRulesPanel()
        {
            PermissionRecord permission = PermissionService.For(UiStrings.aex());
            PostingRulesWpfSurface section = new PostingRulesWpfSurface(
                _userId, permission != null && permission.CanEdit, () => RefreshStatistics());
            section.InitializeSurface();
            _embeddedTrackers.Add(section.Tracker);
            return section;
        }

        /// <summary>
        /// Maps the permission record to edit and delete flags, both false when the record is null.
        /// No tracker is collected from this child.
        /// </summary>
        private FrameworkElement BuildHybridStationPanel()
        {
            PermissionRecord permission = PermissionService.For(UiStrings.aif());
            RalveDor.AppForms.Sync.HybridStationWpfSurface section =
                new RalveDor.AppForms.Sync.HybridStationWpfSurface(
                    permission != null && permission.CanEdit,
                    permission != null && permission.CanDelete);
            section.InitializeSurface();
            return section;
        }

        /// <summary>
        /// Editability comes from _canEditPolicies, not from a per-screen permission record.
        /// </summary>
        private FrameworkElement BuildMobileGatewayPanel()
        {
            MobileGatewayLinkWpfSurface section = new MobileGatewayLinkWpfSurface(_canEditPolicies);
            section.InitializeSurface();
            return section;
        }

        /// <summary>
        /// Follows the same pattern as the posting rules panel: the edit flag comes from the
        /// permission record, statistics refresh through a callback, and the child's tracker is
        /// collected.
        /// </summary>
        private FrameworkElement BuildCashFlowRulesPanel()
        {
            PermissionRecord permission = PermissionService.For(UiStrings.ahd());
            RalveDor.AppForms.CashFlow.CashFlowRulesWpfSurface section =
                new RalveDor.AppForms.CashFlow.CashFlowRulesWpfSurface(
                    permission != null && permission.CanEdit, () => RefreshStatistics());
            section.InitializeSurface();
            _embeddedTrackers.Add(section.Tracker);
            return section;
        }

        /// <summary>
        /// Passes three separate flags, for edit, add and delete. Each one is false when the
        /// permission record is null.
        /// </summary>
        private FrameworkElement BuildPosTerminalsPanel()
        {
            PermissionRecord permission = PermissionService.For(UiStrings.agi());
            RalveDor.AppForms.Invoice.PosTerminalsWpfSurface section =
                new RalveDor.AppForms.Invoice.PosTerminalsWpfSurface(
                    permission != null && permission.CanEdit,
                    permission != null && permission.CanAdd,
                    permission != null && permission.CanDelete,
                    () => RefreshStatistics());
            section.InitializeSurface();
            _embeddedTrackers.Add(section.Tracker);
            return section;
        }

        /// <summary>
        /// Follows the same pattern as the cash flow rules panel, with its own permission key.
        /// </summary>
        private FrameworkElement BuildPaymentCardsPanel()
        {
            PermissionRecord permission = PermissionService.For(UiStrings.agq());
            RalveDor.AppForms.Invoice.PaymentCardsWpfSurface section =
                new RalveDor.AppForms.Invoice.PaymentCardsWpfSurface(
                    permission != null && permission.CanEdit, () => RefreshStatistics());
            section.InitializeSurface();
            _embeddedTrackers.Add(section.Tracker);
            return section;
        }

        /// <summary>
        /// Passes OpenScreenByKey, so links inside the view go through the same key routing as this
        /// surface. The settings are reloaded before the view is returned.
        /// </summary>
        private FrameworkElement BuildTemplatePanel()
        {
            InvoiceSettingsView section = new InvoiceSettingsView(OpenScreenByKey, true);
            section.ReloadSettings();
            return section;
        }

        private FrameworkElement BuildPrintCenterPanel()
        {
            PermissionRecord permission = PermissionService.For(UiStrings.aip());
            // Either the print center's own edit right or the broader _canEditPolicies flag is
            // enough to make the panel editable.
            bool editable = (permission != null && permission.CanEdit) || _canEditPolicies;

            // Kept in a field so OpenScreenByKey can later select a tab on this instance.
            _embeddedPrintCenter = new PrintCenterWpfSurface(
                editable, OpenScreenByKey, true);
            _embeddedPrintCenter.InitializeSurface();
            return _embeddedPrintCenter;
        }

        /// <summary>
        /// Builds two toggle rows inside one resettable card. Each row starts from a stored boolean
        /// setting with its own default, true for the first and false for the second. Both rows are
        /// editable only when _canEditPolicies is set.
        /// </summary>
        private FrameworkElement BuildCompanyTogglesPanel()
        {
            StackPanel stack = new StackPanel();
            StackPanel toggles = new StackPanel();
            ToggleButton warehouseMode;
            toggles.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.hDk(), UiStrings.hDL(),
                MelroliaSettingsService.GetBool(UiStrings.amX(), true),
                SetDeliverySalesEnabled, out warehouseMode,
                AppearanceLayout.Company, _canEditPolicies, true, null));
            ToggleButton designatedNote;
            toggles.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.hDl(), UiStrings.hDM(),
                MelroliaSettingsService.GetBool(UiStrings.chZ(), false),
                SetSilentPrintEnabled, out designatedNote,
                AppearanceLayout.Company, _canEditPolicies, false, null));
            stack.Children.Add(ControlFactory.CreateResettableCard(
                UiStrings.aot(), UiStrings.hDm(), UiStrings.hDN(), toggles, null, true));
            return stack;
        }

        /// <summary>
        /// Puts a card of two toggle rows first. Below it come a section title, the appearance card
        /// and, when its screen is available, a notice bar.
        /// </summary>
        private FrameworkElement BuildDocumentTogglesPanel()
        {
            StackPanel stack = new StackPanel();
            StackPanel toggles = new StackPanel();
            ToggleButton mediaFiling;
            // The initial state of this toggle comes from MelroliaMultiInstanceDocs, not from a
            // stored setting key like the toggle below.
            toggles.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.hDn(), UiStrings.hDO(),
                MelroliaMultiInstanceDocs.IsEnabled(),
                SetMultiInstanceDocsEnabled, out mediaFiling,
                AppearanceLayout.Company, _canEditPolicies, true, null));
            ToggleButton mediaPreview;
            // Unlike the first row, this row starts from a stored setting read with a default of
            // false.
            toggles.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.hDo(), UiStrings.hDP(),
                MelroliaSettingsService.GetBool(UiStrings.te(), false),
                SetPayrollPolicyFlag, out mediaPreview,
                AppearanceLayout.Company, _canEditPolicies, false, null));
            Border top = ControlFactory.CreateResettableCard(
                UiStrings.GGp(), UiStrings.hDp(), UiStrings.hDQ(), toggles, null, true);
            // The bottom margin of 14 separates the toggle card from the section title added next.
            top.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(top);
            stack.Children.Add(FormKit.SectionTitle(UiStrings.hDq()));
            stack.Children.Add(BuildAppearanceCard());
            // The notice bar is added only when its screen passes IsScreenAvailable. Its action
            // calls OpenGeneralScreen.
            if (IsScreenAvailable(UiStrings.aIv()))
            {
                Border hintCard = ControlFactory.CreateNoticeBar(
                    UiStrings.hDR(), UiStrings.hDr(), OpenGeneralScreen);
                hintCard.Margin = new Thickness(0, 12, 0, 0);
                stack.Children.Add(hintCard);
            }
            return stack;
        }
    }
}
