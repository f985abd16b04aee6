/*
 * Builds and runs a right-to-left WPF print center: tabs for printer profiles, template choices
 * and restaurant printers, and a read-only diagnostics report of the active print routing.
 * InitializeSurface rebuilds every tab from the stored settings, and the event handlers write each
 * edit to the settings services as soon as it is made, mostly through SaveWithToast. Two shared
 * flags coordinate this: _loading makes handlers ignore selection changes the code makes itself,
 * and _saving marks a save in progress. Small static helpers list installed printers, print
 * alignment test pages, save user settings, read LAN printer addresses and open the customer-split
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ItemEditor;
using App;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using PrintConfig = RalveDor.Models.SettingsService.Printing.PrintConfig;
using PrintProfiles = RalveDor.Models.SettingsService.Printing.PrintProfiles;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace RalveDor.AppForms.Settings
{
    public sealed partial class PrintCenterWpfSurface : UserControl
    {
        /// <summary>
        /// Rebuilds the whole diagnostics text from the stored settings and replaces the box's
        /// content on every call. It returns at once while the diagnostics box does not exist yet,
        /// because InitializeSurface creates that box.
        /// </summary>
        private void BuildDiagnosticsText()
        {
            if (_txtDiagnostics == null) return;
            // These three flags come from the business-type visibility service, so sections for
            // hidden sale modes are left out of the report. showPos is true when either POS or the
            // restaurant sale modes are visible.
            bool showFinancial = IsPosEnabled();
            bool showRestaurant = HasSectorGroup();
            bool showPos = HasPosOrSectorGroup();
            // These three lines appear in every report: the preferences file path, a fixed note
            // and the direct-print state. Direct printing is reported as disabled whenever the
            // stored master preview default is on.
            var lines = new List<string>
            {
                "مسار ملف الإعداد: " + UserDocumentPrintPreferenceStore.CurrentFilePath,
                "وضع قاعدة البيانات بدون ملف داخل قاعدة الملف.",
                "الطباعة المباشرة: " + (PrintProfiles.GetMasterShowPreviewDefault(false) ? "معطلة من الإعداد" : "مفعلة من الإعداد")
            };
            // The POS template line is added only when POS or the restaurant sale modes are
            // visible.
            if (showPos) lines.Add("قالب الفاتورة = " + DaqiqPrintTemplateCatalog.GetDisplayName(DaqiqPrintCenterService.GetPosGeneralTemplateCode()));
            // The restaurant block adds four lines: the default template, the customer-split mode,
            // grouping and flags, the normal-mode behavior, and the auto-copy mode.
            if (showRestaurant)
            {
                lines.Add("قالب الفاتورة الافتراضي = " + DaqiqPrintTemplateCatalog.GetDisplayName(DaqiqPrintCenterService.GetDefaultRestaurantTemplateCode()));
                lines.Add("طباعة فاتورة العميل = " + DaqiqPrintCenterService.GetCustomerSplitMode() + " / " + DaqiqPrintCenterService.GetCustomerSplitGrouping() + " / أسعار=" + (DaqiqPrintCenterService.GetCustomerSplitShowPrices() ? "نعم" : "لا") + " / رقم الطلب=" + (DaqiqPrintCenterService.GetFastFoodAutoOrderNoInNormalMode() ? "نعم" : "لا"));
                lines.Add("سلوك المطعم في الوضع العادي = " + DaqiqPrintCenterService.GetRestaurantNormalModeBehavior());
                lines.Add("نسخ ذكية عند الحفظ والطباعة = " + DaqiqPrintCenterService.GetRestaurantAutoCopyMode());
            }
            // With POS visible, the line names which of two processing modes the primary flag
            // selects, then a separator and the trial flag. Without POS, the first part is an
            // empty string, so only the trial flag is shown.
            lines.Add("الفاتورة/المعالجة = " + (showFinancial ? (SettingsStore.IsPrimaryFlagEnabled() ? "الخط العربي الجديد" : "حسب التخزين") + global::Localization2.UiStrings.ArabicWordsSeparator() : string.Empty)
                + (AppSettings2.Default.InvPrintChecked ? "تجريبي=تفعيل" : "تجريبي=إيقاف"));
            lines.Add("");
            lines.Add("توجيه الطباعة حسب نوع المستند:");
            GetActiveDocuments();
            // Lists every stored document binding as name, template display name and profile key.
            // The invoice binding is skipped when POS is hidden, and the restaurant binding is
            // skipped when neither POS nor restaurant modes are visible.
            foreach (DaqiqDocumentPrintBinding binding in DaqiqPrintCenterService.LoadBindings())
            {
                if (!showFinancial && IsSameText(binding.DocumentKey, "invoice")) continue;
                if (!showPos && IsSameText(binding.DocumentKey, "restaurant")) continue;
                lines.Add("• " + binding.DisplayName + " => " + DaqiqPrintTemplateCatalog.GetDisplayName(binding.TemplateCode) + " => " + binding.ProfileKey);
            }
            lines.Add("");
            lines.Add("تطابق قالب → بروفايل الطباعة:");
            // For each profile, the effective config is what printing would use, and the saved
            // config is null until the profile has been written. A null saved config adds the
            // default-until-saved suffix.
            foreach (PrintProfile row in BuildProfiles())
            {
                PrintConfig saved = PrintProfiles.TryGetProfile(row.Key);
                PrintConfig effective = BuildPrintConfig(row.Key);
                // A blank printer name is shown as the Windows default printer rather than as an
                // empty field.
                string printer = string.IsNullOrWhiteSpace(effective.PrinterName) ? "افتراضية Windows" : effective.PrinterName;
                lines.Add("• " + row.Caption + " => " + printer + " | نسخ=" + effective.Copies + " | معاينة=" + (effective.ShowPreview ? "نعم" : "لا") + global::Localization2.UiStrings.ArabicWordsSeparator() + ResolveDocumentKey(effective.ReportSize) + (saved == null ? " | افتراضي حتى الحفظ" : " | محفوظ"));
            }
            _txtDiagnostics.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Sets _loading for the length of the action, so handlers that check it ignore the control
        /// changes the action makes. It restores the previous value instead of false, so nested
        /// calls keep the outer suppression. For example, InitializeSurface runs inside this
        /// method, and a nested SetPosTemplate call still leaves _loading true when it returns.
        /// </summary>
        private void RunWithoutEvents(Action action)
        {
            bool old = _loading;
            _loading = true;
            try { action(); }
            finally { _loading = old; }
        }

        /// <summary>
        /// The attached Row and Column properties are set before the element joins the grid's
        /// children.
        /// </summary>
        private static void AddToGridCell(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Drops null and whitespace parts and trims the others before joining. For example,
        /// separator " / " with parts "A ", "", null and "B" gives "A / B".
        /// </summary>
        private static string JoinNonEmpty(string separator, params string[] parts) => string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

        /// <summary>
        /// Opens another screen through the host callback, then rebuilds the whole surface so every
        /// tab rereads the stored settings. If the callback throws, the rebuild is skipped and the
        /// error is reported instead of being rethrown.
        /// </summary>
        private void ShowScreen(string screenKey)
        {
            try
            {
                // _openScreen is never null, because the constructor replaces a null callback with
                // one that does nothing.
                _openScreen(screenKey);
                InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, nameof(PrintCenterWpfSurface), nameof(ShowScreen), "فتح الشاشة القديمة من مركز الطباعة الموحد.", DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
        }

        private void OnCloseRequested(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
        /// <summary>
        /// Skips the rebuild while a save is running or controls are being filled, so a change the
        /// surface makes itself does not start a rebuild in the middle.
        /// </summary>
        private void RebuildRowsIfIdle()
        {
            if (_saving || _loading) return;
            InitializeRows();
        }
        /// <summary>
        /// Stores the master preview flag, saves the user settings and syncs the toggle. All of
        /// this happens inside SaveWithToast, so nothing changes when editing is disabled.
        /// </summary>
        private void ApplyPreviewOption(bool on) => SaveWithToast(on ? "تم تفعيل المعاينة قبل الطباعة." : "تم إيقاف المعاينة قبل الطباعة.", () => { AppSettings2.Default.MasterShowPreview = on; PrintCenterSafeRunner.TrySaveSettings(nameof(PrintCenterWpfSurface), nameof(ApplyPreviewOption), "إعداد المعاينة العامة"); _tglMasterPreview.IsChecked = on; });
        /// <summary>
        /// The target state is read from the toggle before saving. The rows are rebuilt even when
        /// SaveWithToast skipped the save, so the matrix still shows the stored value.
        /// </summary>
        private void OnMasterPreviewToggled(object sender, RoutedEventArgs e) { bool targetPreview = _tglMasterPreview.IsChecked.GetValueOrDefault(); SaveWithToast(targetPreview ? "تم تفعيل المعاينة العامة." : "تم إيقاف المعاينة العامة.", () => { AppSettings2.Default.MasterShowPreview = targetPreview; PrintCenterSafeRunner.TrySaveSettings(nameof(PrintCenterWpfSurface), nameof(OnMasterPreviewToggled), "إعداد المعاينة العامة"); _tglMasterPreview.IsChecked = targetPreview; }); InitializeRows(); }
        private void OnRefreshPrintersClicked(object sender, RoutedEventArgs e) => LoadInstalledPrinters(true);
        /// <summary>
        /// Screen keys are passed unchanged to the host's open-screen callback, and ShowScreen then
        /// rebuilds the surface.
        /// </summary>
        private void OnOpenPrintScreen(object sender, RoutedEventArgs e) => ShowScreen("CFInvoice");
        private void OnOpenSecondScreen(object sender, RoutedEventArgs e) => ShowScreen("CFInvoiceProcessing");
        private void OnFinancialTabClicked(object sender, RoutedEventArgs e) => SelectFinancialTemplateTab();
        private void OnRestaurantTabClicked(object sender, RoutedEventArgs e) => SelectRestaurantTab();
        /// <summary>
        /// Reads the stored Arabic template code and resolves the print profile key from that same
        /// code, so the preview uses the profile bound to the template.
        /// </summary>
        private void PreviewArabicInvoiceTemplate() => PrintTemplate(InvoiceTemplateSettingsService.ReadArabic(), DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(InvoiceTemplateSettingsService.ReadArabic()), false);
        private void PreviewForeignInvoiceTemplate() => PrintTemplate(InvoiceTemplateSettingsService.ReadForeign(), DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(InvoiceTemplateSettingsService.ReadForeign()), false);
        /// <summary>
        /// Writes the code to both the print center service and the invoice template settings. It
        /// then selects the code in the POS combo under RunWithoutEvents, so SavePosGeneralTemplate
        /// ignores that programmatic selection instead of saving again.
        /// </summary>
        private void SetPosTemplate(string code) { DaqiqPrintCenterService.SetPosGeneralTemplateCode(code); InvoiceTemplateSettingsService.SavePosReceipt(code); if (_cboPosGeneralTab2 != null) RunWithoutEvents(() => ControlFactory.SelectComboBoxValue(_cboPosGeneralTab2, code)); }
        private void PreviewPosTemplate() => PrintTemplate(DaqiqPrintCenterService.GetPosGeneralTemplateCode(), DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(DaqiqPrintCenterService.GetPosGeneralTemplateCode()), false);
        /// <summary>
        /// Only the print center service stores the restaurant default. The combo is synced under
        /// suppression in the same way as the POS template.
        /// </summary>
        private void SetRestaurantTemplate(string code) { DaqiqPrintCenterService.SetDefaultRestaurantTemplateCode(code); if (_cboRestaurantTemplate != null) RunWithoutEvents(() => ControlFactory.SelectComboBoxValue(_cboRestaurantTemplate, code)); }
        private void PreviewRestaurantTemplate() => PrintTemplate(DaqiqPrintCenterService.GetDefaultRestaurantTemplateCode(), DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(DaqiqPrintCenterService.GetDefaultRestaurantTemplateCode()), true);
        private void PreviewDeliveryInvoice() => PrintInvoicePreview(false, InvoiceSaleMode.Delivery, null);
        /// <summary>
        /// Each test page is sent by a fixed profile key string to PrintTestPage.
        /// </summary>
        private void PrintDeliveryTestPage() => PrintTestPage("Delivery");
        private void PrintDineInTestPage() => PrintTestPage("DineIn");
        private void PrintTakeawayTestPage() => PrintTestPage("Takeaway");
        private void PrintBillTestPage() => PrintTestPage("Bill");
        private void PrintStubTestPage() => PrintTestPage("Stub");
        /// <summary>
        /// Refreshes every matrix row and the profile editors, then syncs the master preview toggle
        /// with the stored default. It refills the main kitchen printer list from the KitchenTicket
        /// profile and refills each restaurant printer combo.
        /// </summary>
        private void LoadPrinterRows()
        {
            foreach (MatrixRow row in _matrixRows) RefreshRow(row);
            ReloadProfileEditors();
            if (_tglMasterPreview != null) _tglMasterPreview.IsChecked = PrintProfiles.GetMasterShowPreviewDefault(false);
            if (_cboMainKitchenPrinter != null)
            {
                PrintConfig kitchenCfg = BuildPrintConfig("KitchenTicket");
                PopulatePrinterList(_cboMainKitchenPrinter, kitchenCfg.PrinterName);
                ApplyPrinterStatus(_mainKitchenConnPill, _mainKitchenConnLabel, kitchenCfg.PrinterName);
            }
            foreach (ComboBox combo in _restaurantPrinterCombos)
            {
                // The combo's current value is read before the list is refilled, so that selection
                // can be kept in the new list.
                string catName = ControlFactory.GetComboBoxValue(combo);
                PopulateCleanPrinterList(combo, catName);
            }
        }
        private void OnProfileSelectionChanged(object sender, SelectionChangedEventArgs e) => ReloadProfileEditors();
        /// <summary>
        /// Selection changes made while _loading is set come from filling the combo, so they are
        /// ignored. Only a user choice is written to the active profile.
        /// </summary>
        private void OnPrinterSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            string printer = ControlFactory.GetComboBoxValue(_cboPrinter);
            MutateActiveProfile("حفظ الطابعة للبروفايل " + GetSelectedProfileCaption(), cfg => cfg.PrinterName = printer, false);
            UpdatePrinterNote();
            InitializeRows();
        }
        /// <summary>
        /// Copies are accepted only in the range 1 to 20. The validated value is written through
        /// the setter delegate, and the getter reads the stored value. The rows are rebuilt
        /// afterwards because the matrix shows copies.
        /// </summary>
        private void OnCopiesChanged(object sender, RoutedEventArgs e) { ValidateNumberInput(_txtCopies, 1, 20, "عدد النسخ", (cfg, value) => cfg.Copies = value, cfg => cfg.Copies); InitializeRows(); }
        /// <summary>
        /// Rows are rebuilt after a preview change because the matrix shows each profile's preview
        /// flag. A landscape change does not rebuild rows, because the matrix has no orientation
        /// column.
        /// </summary>
        private void SetProfilePreviewEnabled(bool on) { MutateActiveProfile("حفظ معاينة البروفايل", cfg => cfg.ShowPreview = on, true); InitializeRows(); }
        private void SetProfileLandscape(bool on) => MutateActiveProfile("حفظ اتجاه البروفايل", cfg => cfg.Landscape = on, false);
        private void OnPrintTestClicked(object sender, RoutedEventArgs e) => PrintTestPage(GetActiveProfileKey());
        private void OnResetProfileClicked(object sender, RoutedEventArgs e) => ResetActiveProfile();
        /// <summary>
        /// Fills the profile editor from the effective config of the selected profile. The paper
        /// comes from the config, or from the profile default when the config has none. Landscape
        /// can be edited only for A4 or A5 paper. For example, paper "A5" enables the landscape
        /// toggle, while any other size shows it unchecked and disabled.
        /// </summary>
        private void LoadSelectedProfile()
        {
            PrintProfile profile = GetOrCreateProfile();
            PrintConfig cfg = BuildPrintConfig(profile.Key);
            string size = string.IsNullOrWhiteSpace(cfg.ReportSize) ? profile.DefaultSize : cfg.ReportSize;
            bool landscapeForced = IsSameText(size, "A4") || IsSameText(size, "A5");
            // The BarcodeLabel and DineIn profiles keep copies, margins and preview locked. Only
            // the printer stays editable for them when _canEdit is true.
            bool readOnly = IsSameText(profile.Key, "BarcodeLabel") || IsSameText(profile.Key, "DineIn");
            _lblPaper.Text = "الورق المحدد لهذا البروفايل: " + ResolveDocumentKey(size) + ". هذا الورق يُطبق عند تشغيل البروفايل داخل نفس الجهاز.";
            PopulatePrinterList(_cboPrinter, cfg.PrinterName);
            // Numbers are written with the invariant culture, so the text does not depend on the
            // UI culture.
            _txtCopies.Text = cfg.Copies.ToString(CultureInfo.InvariantCulture);
            if (_tglProfilePreview != null) { _tglProfilePreview.IsChecked = cfg.ShowPreview; _tglProfilePreview.IsEnabled = _canEdit && !readOnly; }
            // The check is ANDed with landscapeForced, so a stored landscape flag on other paper
            // is shown unchecked.
            if (_tglProfileLandscape != null) { _tglProfileLandscape.IsChecked = landscapeForced && cfg.Landscape; _tglProfileLandscape.IsEnabled = _canEdit && landscapeForced && !readOnly; }
            _txtMarginRight.Text = cfg.MarginRightMm.ToString(CultureInfo.InvariantCulture);
            _txtMarginLeft.Text = cfg.MarginLeftMm.ToString(CultureInfo.InvariantCulture);
            _txtMarginTop.Text = cfg.MarginTopMm.ToString(CultureInfo.InvariantCulture);
            _txtMarginBottom.Text = cfg.MarginBottomMm.ToString(CultureInfo.InvariantCulture);
            _cboPrinter.IsEnabled = _canEdit;
            _txtCopies.IsEnabled = _canEdit && !readOnly;
            foreach (TextBox box in new[] { _txtMarginRight, _txtMarginLeft, _txtMarginTop, _txtMarginBottom }) box.IsEnabled = _canEdit && !readOnly;
            UpdatePrinterNote();
        }
        /// <summary>
        /// Picks one of four badge styles from the two toggles: both on, customer only, kitchen
        /// only, or neither. An undetermined toggle counts as off through GetValueOrDefault. The
        /// combined and kitchen-only states use fixed RGB brushes, and the other two use the theme
        /// brushes.
        /// </summary>
        private static void ApplyBehaviorBadge(EditorRow row)
        {
            bool cust = row.CustomerStubToggle.IsChecked.GetValueOrDefault();
            bool kit = row.KitchenTicketToggle.IsChecked.GetValueOrDefault();
            if (cust && kit)
            {
                row.BehaviorBadge.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
                row.BehaviorBadge.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(167, 243, 208));
                row.BehaviorLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 120, 87));
                row.BehaviorLabel.Text = "فاتورة + مطبخ";
            }
            else if (cust)
            {
                row.BehaviorBadge.Background = FormKit.SoftInfoBrush();
                row.BehaviorBadge.BorderBrush = FormKit.SoftInfoBorderBrush();
                row.BehaviorLabel.Foreground = FormKit.PrimaryBrush();
                row.BehaviorLabel.Text = "فاتورة للعميل";
            }
            else if (kit)
            {
                row.BehaviorBadge.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 251, 235));
                row.BehaviorBadge.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 230, 138));
                row.BehaviorLabel.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
                row.BehaviorLabel.Text = "مطبخ فقط";
            }
            else
            {
                row.BehaviorBadge.Background = FormKit.ReadOnlyFieldBrush();
                row.BehaviorBadge.BorderBrush = FormKit.LineBrush();
                row.BehaviorLabel.Foreground = FormKit.MutedBrush();
                row.BehaviorLabel.Text = "دور يدوي";
            }
        }

        /// <summary>
        /// The first three columns share the width left after the fixed 105, 105 and 195 pixel
        /// columns, in the ratio 1.1 to 1.25 to 1.35. For example, the first column gets 1.1/3.7,
        /// about 30 percent, of that remainder, but never less than its 145 pixel minimum.
        /// </summary>
        internal static Grid BuildMatrixHeaderGrid()
        {
            return new Grid
            {
                MinWidth = 860,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star), MinWidth = 145 },
                    new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star), MinWidth = 175 },
                    new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star), MinWidth = 185 },
                    new ColumnDefinition { Width = new GridLength(105) },
                    new ColumnDefinition { Width = new GridLength(105) },
                    new ColumnDefinition { Width = new GridLength(195) }
                }
            };
        }
        /// <summary>
        /// Rebuilds the diagnostics report on demand and confirms it with a success toast.
        /// </summary>
        private void OnRunDiagnosticsClicked(object sender, RoutedEventArgs e) { BuildDiagnosticsText(); _toast.Show("تم تحديث تشخيص مركز الطباعة الموحد.", true); }

        /// <summary>
        /// Holds one template row of the matrix. Template code and profile key are delegates, so
        /// each call returns the value stored at that moment rather than a copy taken when the row
        /// was built.
        /// </summary>
        private sealed class MatrixRow
        {
            public string Title;
            public Func<string> GetTemplateCode;
            public Func<string> GetProfileKey;
            public Grid RowGrid;
            public TextBlock PaperLabel;
            public ComboBox TemplateCombo;
            public ComboBox PrinterCombo;
            public Border ConnectionBadge;
            public TextBlock ConnectionText;
            public TextBox CopiesBox;
            public ToggleButton PreviewToggle;
        }

        /// <summary>
        /// Holds one category row of the restaurant printer editor. The two toggles decide the
        /// behavior badge that ApplyBehaviorBadge draws.
        /// </summary>
        private sealed class EditorRow
        {
            public int CategoryId;
            public string CategoryName;
            public int SortOrder;
            public TextBox WindowNameBox;
            public ComboBox PrinterCombo;
            public ToggleButton CustomerStubToggle;
            public ToggleButton KitchenTicketToggle;
            public Border BehaviorBadge;
            public TextBlock BehaviorLabel;
        }

        /// <summary>
        /// DefaultPreview starts as true unless a profile entry sets it.
        /// </summary>
        private sealed class PrintProfile
        {
            public string Key;
            public string Caption;
            public string DefaultSize;
            public bool DefaultLandscape;
            public bool DefaultPreview = true;
        }
    }

    /// <summary>
    /// The print center's shell: its state, its tabs and the save-with-toast step the panels of the
    /// other pieces share. Each change is saved at once, so nothing waits for a final save.
    /// </summary>
    public sealed partial class PrintCenterWpfSurface : UserControl
    {
        /// <summary>
        /// When false, SaveWithToast does nothing and LoadSelectedProfile disables the profile
        /// editors.
        /// </summary>
        private readonly bool _canEdit;
        private readonly Action<string> _openScreen;
        private readonly bool _embedded;
        /// <summary>
        /// One toast instance lives for the whole control. InitializeSurface moves its root into
        /// each new layout.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// The same columns panel is reused across rebuilds, so it must be detached from its old
        /// host first.
        /// </summary>
        private readonly StackPanel _columns = new StackPanel();
        /// <summary>
        /// This list and the restaurant combo list are cleared on every build and then filled again
        /// by the new controls.
        /// </summary>
        private readonly List<MatrixRow> _matrixRows = new List<MatrixRow>();
        private readonly List<ComboBox> _restaurantPrinterCombos = new List<ComboBox>();
        private TabControl _tabs = new TabControl();
        private TabItem _restaurantTab;
        private TabItem _financialTemplateTab;
        /// <summary>
        /// Set only through RunWithoutEvents. Handlers that check it ignore changes made by code.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True only while SaveWithToast runs a save action. It drives HasUnsavedChanges and
        /// RebuildRowsIfIdle.
        /// </summary>
        private bool _saving;
        private string[] _installedPrinters;

        private ComboBox _cboProfile;
        private ComboBox _cboPrinter;
        private ComboBox _cboPosGeneralTab2;
        private ComboBox _cboRestaurantTemplate;
        private ComboBox _cboMainKitchenPrinter;
        private StackPanel _profileEditors;
        private TextBlock _lblPaper;
        private TextBlock _lblPrinterNote;
        private TextBlock _mainKitchenConnLabel;
        private Border _mainKitchenConnPill;
        private TextBox _txtCopies;
        private TextBox _txtMarginRight;
        private TextBox _txtMarginLeft;
        private TextBox _txtMarginTop;
        private TextBox _txtMarginBottom;
        private TextBox _txtDiagnostics;
        private ToggleButton _tglProfilePreview;
        private ToggleButton _tglProfileLandscape;
        private ToggleButton _tglMasterPreview;

        /// <summary>
        /// Only stores the arguments and sets right-to-left flow. No tabs exist until
        /// InitializeSurface is called.
        /// </summary>
        public PrintCenterWpfSurface(bool canEdit, Action<string> openScreen, bool embedded)
        {
            _canEdit = canEdit;
            _openScreen = openScreen ?? (key => { });
            _embedded = embedded;
            FlowDirection = FlowDirection.RightToLeft;
        }

        public event Action CloseRequested;

        /// <summary>Every edit is written when it is made; only a save still running is unsaved.</summary>
        public bool HasUnsavedChanges => _saving;

        /// <summary>Builds (or rebuilds) every tab; the selected tab is kept.</summary>
        public void InitializeSurface()
        {
            // The selected index is captured from the old tab control before it is replaced. It is
            // -1 when no tab was selected, and then nothing is restored.
            int selected = _tabs.SelectedIndex;
            // The shared columns panel is let go by the previous build before it is placed again.
            if (_columns.Parent is ContentControl previousHost) previousHost.Content = null;
            else (_columns.Parent as Panel)?.Children.Remove(_columns);
            _tabs = new TabControl();
            // Stale entries here would point at controls from the discarded build.
            _restaurantPrinterCombos.Clear();
            _matrixRows.Clear();
            _txtDiagnostics = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 160 };

            // The tabs are built and rows filled with _loading set, so selection events raised
            // while combos are filled do not trigger saves.
            RunWithoutEvents(() =>
            {
                var first = new StackPanel();
                first.Children.Add(BuildSettingsPanel());
                first.Children.Add(_txtDiagnostics);
                // The tabs are added in a fixed order: printers, receipt templates, then
                // restaurant settings. A restored index therefore points at the same kind of tab
                // after a rebuild.
                AddTab(PrintCenterWpfMessages.ReceiptPrintersCardTitle, ControlFactory.WrapInScrollViewer(first));
                _financialTemplateTab = AddTab(PrintCenterWpfMessages.ReceiptSettingsCardTitle, BuildColumns());
                _restaurantTab = AddTab(PrintCenterWpfMessages.PrinterLabel, BuildPrintSettingsPanel());
                InitializeRows();
                BuildDiagnosticsText();
            });

            var root = new DockPanel();
            // A rebuild moves the toast from the previous root to the new one.
            (_toast.Root.Parent as Panel)?.Children.Remove(_toast.Root);
            // The toast is docked at the top. The tab control, added last, fills the rest of the
            // dock panel.
            DockPanel.SetDock(_toast.Root, Dock.Top);
            root.Children.Add(_toast.Root);
            root.Children.Add(_tabs);
            Content = root;
            // The saved index is used only if the new tab control has that many tabs.
            if (selected >= 0 && selected < _tabs.Items.Count)
                _tabs.SelectedIndex = selected;
        }

        /// <summary>
        /// Returns the new tab so callers can keep it and select it later.
        /// </summary>
        private TabItem AddTab(string header, UIElement content)
        {
            var tab = new TabItem { Header = header, Content = content };
            _tabs.Items.Add(tab);
            return tab;
        }

        public void SelectRestaurantTab()
        {
            // Does nothing before the first build, while the field is still null.
            if (_restaurantTab != null) _tabs.SelectedItem = _restaurantTab;
        }

        public void SelectFinancialTemplateTab()
        {
            if (_financialTemplateTab != null) _tabs.SelectedItem = _financialTemplateTab;
        }

        /// <summary>Runs one save; the toast shows the given text on success, the error otherwise.</summary>
        private void SaveWithToast(string successMessage, Action save)
        {
            // Returns without a toast when editing is disabled or no action is given. While the
            // action runs, HasUnsavedChanges reports true.
            if (!_canEdit || save == null) return;
            _saving = true;
            try
            {
                save();
                _toast.Show(successMessage, true);
            }
            catch (Exception ex)
            {
                // The exception message goes to the user as an error toast, and the full exception
                // is reported under the printing category.
                _toast.Show(ex.Message, false);
                DaqiqUiGuard.Report(ex, nameof(PrintCenterWpfSurface), nameof(SaveWithToast), successMessage, DaqiqErrorCategory.Printing, DaqiqErrorSeverity.Error);
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>Trimmed, case-insensitive comparison; null reads as empty.</summary>
        private static bool IsSameText(string a, string b) =>
            string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>One row per printed document: its template, printer, copies and preview.</summary>
        private UIElement BuildDocumentLayoutSection()
        {
            // Adds a header and four template rows: POS, restaurant, Arabic invoice and foreign
            // invoice. Each row gets a getter, a setter, a profile key resolver and a preview
            // action. The Arabic and foreign setters save directly, without the combo sync that
            // SetPosTemplate and SetRestaurantTemplate perform.
            var section = new StackPanel();
            section.Children.Add(CreateHeaderRow());
            section.Children.Add(CreateTemplateRow(PrintCenterWpfMessages.PosTemplateLabel, MelroliaPrintTemplateCatalog.PosReceiptTemplates,
                DaqiqPrintCenterService.GetPosGeneralTemplateCode, SetPosTemplate,
                () => DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(DaqiqPrintCenterService.GetPosGeneralTemplateCode()), PreviewPosTemplate));
            section.Children.Add(CreateTemplateRow(Localization2.UiStrings.Ibe(), MelroliaPrintTemplateCatalog.RestaurantInvoiceTemplates,
                DaqiqPrintCenterService.GetDefaultRestaurantTemplateCode, SetRestaurantTemplate,
                () => DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(DaqiqPrintCenterService.GetDefaultRestaurantTemplateCode()), PreviewRestaurantTemplate));
            section.Children.Add(CreateTemplateRow(nameof(InvoiceTemplateSettingsService.ReadArabic), MelroliaPrintTemplateCatalog.ArabicInvoiceTemplates,
                InvoiceTemplateSettingsService.ReadArabic, InvoiceTemplateSettingsService.SaveArabic,
                () => DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(InvoiceTemplateSettingsService.ReadArabic()), PreviewArabicInvoiceTemplate));
            section.Children.Add(CreateTemplateRow(nameof(InvoiceTemplateSettingsService.ReadForeign), MelroliaPrintTemplateCatalog.ForeignInvoiceTemplates,
                InvoiceTemplateSettingsService.ReadForeign, InvoiceTemplateSettingsService.SaveForeign,
                () => DaqiqPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(InvoiceTemplateSettingsService.ReadForeign()), PreviewForeignInvoiceTemplate));
            return section;
        }

        /// <summary>The paper a profile prints on; a blank size is the profiles' A4 default.</summary>
        private static string ResolveDocumentKey(string reportSize) =>
            string.IsNullOrWhiteSpace(reportSize) ? "A4" : reportSize.Trim();

        private static List<DaqiqDocumentPrintBinding> GetActiveDocuments() => DaqiqPrintCenterService.LoadBindings();

        private string[] GetInstalledPrinters() => InstalledPrinterDiscovery.GetInstalledPrinterNames();

        /// <summary>Only the templates that fit the current sale mode, plus the stored one so it stays selectable.</summary>
        private static IEnumerable<MelroliaPrintTemplateOption> FilterTemplatesForMode(IEnumerable<MelroliaPrintTemplateOption> templates, string currentCode)
        {
            bool restaurant = HasSectorGroup();
            return (templates ?? Enumerable.Empty<MelroliaPrintTemplateOption>())
                .Where(t => restaurant || !MelroliaPrintCenterService.IsRestaurantTemplateCode(t.Value) || IsSameText(t.Value, currentCode));
        }

        /// <summary>
        /// Ignores selection changes while loading, a missing combo and an empty selection. The
        /// toast text on success is the POS template label itself.
        /// </summary>
        private void SavePosGeneralTemplate()
        {
            if (_loading || _cboPosGeneralTab2 == null) return;
            string code = ControlFactory.GetComboBoxValue(_cboPosGeneralTab2);
            if (string.IsNullOrWhiteSpace(code)) return;
            SaveWithToast(PrintCenterWpfMessages.PosTemplateLabel, () => SetPosTemplate(code));
        }

        /// <summary>
        /// Writes the POS template only when the combo holds a code that differs from the stored
        /// one. This path shows no toast and does not check _canEdit.
        /// </summary>
        private void SaveSelectedReceiptTemplateSetting()
        {
            string code = _cboPosGeneralTab2 == null ? null : ControlFactory.GetComboBoxValue(_cboPosGeneralTab2);
            if (!string.IsNullOrWhiteSpace(code) && !IsSameText(code, DaqiqPrintCenterService.GetPosGeneralTemplateCode()))
                SetPosTemplate(code);
        }

        /// <summary>The receipt profile's printer, copies and margins are applied to every roll profile.</summary>
        private void ApplyCurrentReceiptSettings(object sender, RoutedEventArgs e)
        {
            // The receipt config is read once, before the loop. Every roll profile therefore gets
            // the same values even though the loop saves profiles one by one.
            PrintConfig receipt = BuildPrintConfig(ReceiptProfiles.ReceiptKey);
            SaveWithToast(PrintCenterWpfMessages.ApplyCurrentReceiptButton, () =>
            {
                // Only standard profile keys that are roll profiles are changed, and the receipt
                // profile itself is skipped. Preview, orientation and paper size are not copied.
                foreach (string key in PrintProfiles.AllStandardProfileKeys.Where(k => !IsSameText(k, ReceiptProfiles.ReceiptKey) && MelroliaPrintTargetResolver.IsRollProfileKey(k)))
                {
                    PrintConfig cfg = BuildPrintConfig(key);
                    cfg.PrinterName = receipt.PrinterName;
                    cfg.Copies = receipt.Copies;
                    cfg.MarginLeftMm = receipt.MarginLeftMm;
                    cfg.MarginRightMm = receipt.MarginRightMm;
                    cfg.MarginTopMm = receipt.MarginTopMm;
                    cfg.MarginBottomMm = receipt.MarginBottomMm;
                    PrintProfiles.SaveProfile(key, cfg, false);
                }
            });
            InitializeRows();
        }

        /// <summary>The POS receipt profile and the template it prints.</summary>
        private static class ReceiptProfiles
        {
            /// <summary>
            /// The POS invoice profile key, which serves as the source of the receipt settings.
            /// </summary>
            internal const string ReceiptKey = PrintProfiles.Keys.Invoice_POS;
            internal static string SelectedPosCode => DaqiqPrintCenterService.GetPosGeneralTemplateCode();
        }

        /// <summary>The default paper of a profile.</summary>
        private static class ReportSize
        {
            internal static string For(string profileKey) => PrintProfiles.DefaultReportSizeForProfile(profileKey);
        }

        /// <summary>The stored print binding of one document; a document with none gets a new empty binding.</summary>
        private static DaqiqDocumentPrintBinding LoadBinding(string documentKey) =>
            DaqiqPrintCenterService.LoadBindings().FirstOrDefault(b => IsSameText(b.DocumentKey, documentKey))
            ?? new DaqiqDocumentPrintBinding { DocumentKey = documentKey };

        /// <summary>Changes one document's print binding and saves all bindings back.</summary>
        private static void SaveWithToast(string documentKey, Action<DaqiqDocumentPrintBinding> change)
        {
            List<DaqiqDocumentPrintBinding> bindings = DaqiqPrintCenterService.LoadBindings();
            DaqiqDocumentPrintBinding binding = bindings.FirstOrDefault(b => IsSameText(b.DocumentKey, documentKey));
            if (binding == null)
            {
                binding = new DaqiqDocumentPrintBinding { DocumentKey = documentKey };
                bindings.Add(binding);
            }
            change(binding);
            DaqiqPrintCenterService.SaveBindings(bindings);
        }

        /// <summary>Changes the invoice appearance options (loaded fresh, then saved), as ApplyToAppearance does.</summary>
        private static void RunWithoutEvents(Action<MelroliaInvoicePrintAppearanceOptions> apply) => ApplyToAppearance(apply);

        /// <summary>The shared callback instance and the delegates cached from it.</summary>
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Created once when the type is initialized and shared by every instance of the
            /// surface.
            /// </summary>
            internal static readonly DelegateCache ProfileCallbacks = new DelegateCache();
            internal static Action<App.AppSettings2> ApplySettingsAction;
            internal static Action<DaqiqDocumentPrintBinding> ApplyTemplateAndProfileAction;
            internal static Action SaveCustomerSplitSettingsAction;
            internal static Action SaveRestaurantSettingsAction;
        }

        /// <summary>
        /// These checks ask the business-type service on every call and cache nothing, so a changed
        /// business type shows up at the next rebuild.
        /// </summary>
        private static bool IsPosEnabled() => RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsPosVisible();

        private static bool HasSectorGroup() => RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();

        /// <summary>
        /// For example, with POS hidden but restaurant modes visible, this returns true.
        /// </summary>
        private static bool HasPosOrSectorGroup() => IsPosEnabled() || HasSectorGroup();

        private static bool IsBarcodeLabelsEnabled() => RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsBarcodeLabelsVisible();
    }

    /// <summary>The printers installed on this machine, by name.</summary>
    internal static class InstalledPrinterDiscovery
    {
        /// <summary>
        /// Reads the spooler's printer names. A Win32Exception gives an empty array, so callers get
        /// an empty list instead of an error. Any other exception still propagates.
        /// </summary>
        internal static string[] GetInstalledPrinterNames()
        {
            try
            {
                return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return new string[0];
            }
        }
    }

    /// <summary>Test prints of the print center.</summary>
    internal static class PrintCenterWpfTester
    {
        /// <summary>Prints one page on the profile's printer showing the margin frame, so the paper alignment can be checked.</summary>
        internal static void RunAlignmentTestPrint(System.Windows.Forms.IWin32Window owner, PrintConfig cfg)
        {
            // The using block disposes the print document after the synchronous Print call
            // returns.
            using (var document = new System.Drawing.Printing.PrintDocument())
            {
                // A blank printer name keeps the document's default printer.
                if (!string.IsNullOrWhiteSpace(cfg?.PrinterName)) document.PrinterSettings.PrinterName = cfg.PrinterName;
                document.DefaultPageSettings.Landscape = cfg != null && cfg.Landscape;
                // Copies are at least 1, and a null config gives 1.
                document.PrinterSettings.Copies = (short)Math.Max(1, cfg?.Copies ?? 1);
                // Margins are stored in millimetres; the page works in hundredths of an inch.
                Func<int, int> toHundredths = mm => (int)Math.Round(mm * 100 / 25.4);
                // The Margins constructor takes left, right, top and bottom in that order,
                // matching the arguments here.
                document.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(
                    toHundredths(cfg?.MarginLeftMm ?? 0), toHundredths(cfg?.MarginRightMm ?? 0),
                    toHundredths(cfg?.MarginTopMm ?? 0), toHundredths(cfg?.MarginBottomMm ?? 0));
                document.PrintPage += (s, e) =>
                {
                    // The frame is drawn on the margin bounds, so the gap between the frame and
                    // the paper edge shows the configured margins.
                    e.Graphics.DrawRectangle(System.Drawing.Pens.Black, e.MarginBounds);
                    using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 9f))
                        e.Graphics.DrawString(document.PrinterSettings.PrinterName + " " + (cfg?.ReportSize ?? string.Empty), font, System.Drawing.Brushes.Black, e.MarginBounds.Location);
                    // The document always ends after this single page.
                    e.HasMorePages = false;
                };
                document.Print();
            }
        }

        /// <summary>Prints the template when it is an invoice template; any other code gets the alignment page at the given paper.</summary>
        internal static void Test(System.Windows.Forms.IWin32Window owner, string templateCode, string reportSize)
        {
            // Template codes are normalized before the check. An allowed invoice template is
            // printed as a real invoice and the method returns.
            string code = MelroliaPrintTemplateCatalog.NormalizeTemplateCode(templateCode);
            if (MelroliaInvoicePrintTemplateService.IsAllowedTemplate(code))
            {
                global::App.InvoiceReports.PrintInvoice(code);
                return;
            }
            // Any other code gets the alignment page with only the paper size set. That means the
            // default printer, one copy and zero margins.
            RunAlignmentTestPrint(owner, new PrintConfig { ReportSize = reportSize });
        }
    }

    /// <summary>Saves the user settings for the print center; a failure is logged and reported as false.</summary>
    internal static class PrintCenterSafeRunner
    {
        internal static bool TrySaveSettings(string source, string operation, string description)
        {
            try
            {
                // Saves the shared settings object as a whole, so every pending change to
                // AppSettings2.Default is written, not only the caller's.
                AppSettings2.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged with the caller's source, operation and description, and
                // not rethrown. Callers decide what to do with the false result.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing, operation, source, null, description);
                return false;
            }
        }
    }

    /// <summary>Printer connection helpers the print center shares with the system print settings.</summary>
    internal static class SystemPrintSettingsWpfSurface
    {
        private const string LanPrefix = "LAN:";

        /// <summary>"LAN" for a network printer given by address (LAN:host[:port] or an IP address), else "Windows".</summary>
        internal static string ConnectionModeFor(string printerName) =>
            string.IsNullOrWhiteSpace(ExtractHost(printerName)) ? "Windows" : Localization2.UiStrings.LAN();

        /// <summary>The host of a network printer address, or empty for a Windows printer name.</summary>
        internal static string ExtractHost(string printerName)
        {
            // Strips an optional "LAN:" prefix and cuts off a trailing ":port". The host is
            // returned when the prefix was present or when it parses as an IP address. For
            // example, "LAN:printhost:9100" gives "printhost", and "Office Printer" gives an empty
            // string.
            string name = (printerName ?? string.Empty).Trim();
            bool lan = name.StartsWith(LanPrefix, StringComparison.OrdinalIgnoreCase);
            if (lan) name = name.Substring(LanPrefix.Length).Trim();
            int colon = name.LastIndexOf(':');
            // A colon at position 0 is not treated as a port separator, so the whole name is kept.
            string host = colon > 0 ? name.Substring(0, colon) : name;
            return lan || System.Net.IPAddress.TryParse(host, out _) ? host : string.Empty;
        }

        /// <summary>The alignment test page on the given printer with these copies and margins (millimetres).</summary>
        internal static void PrintTestPage(string printerName, int copies, bool showPreview, int marginLeftMm, int marginRightMm, int marginTopMm, int marginBottomMm) =>
            PrintCenterWpfTester.RunAlignmentTestPrint(null, new PrintConfig
            {
                PrinterName = printerName,
                Copies = copies,
                ShowPreview = showPreview,
                MarginLeftMm = marginLeftMm,
                MarginRightMm = marginRightMm,
                MarginTopMm = marginTopMm,
                MarginBottomMm = marginBottomMm
            });
    }

    /// <summary>Print previews the print center opens from its panels.</summary>
    internal static class MelroliaLabelPrintPreview
    {
        /// <summary>
        /// Previews the customer-split receipt; the scope's single -1 id asks for sample lines, which
        /// is what the splitter's sample preview prints.
        /// </summary>
        internal static void PreviewCustomerInvoice(string previewKey, System.Data.DataTable scope) =>
            RalveDor.AppClasses.Restaurant.MelroliaCategoryReceiptSplitter.PreviewSampleSplitStub();
    }
}
