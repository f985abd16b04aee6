/*
 * Builds the print settings part of a WPF settings surface. One card lets the user pick a print
 * profile and edit its printer, copies, preview, orientation and margins; a second column holds
 * the POS receipt template and print policy toggles. Each edit goes from a LostFocus, toggle or
 * selection handler into MutateProfile, which rebuilds a PrintConfig from storage with
 * BuildPrintConfig, applies the one change and saves the whole config, showing a toast if that
 * fails. MutateProfile and ValidateNumberInput do nothing while _loading is set. Installed printer
 * names load on a background task into _installedPrinters, where null means not loaded yet; this
 * changes how printer lists and notes are labelled.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using App;
using ItemEditor;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using static RalveDor.Models.SettingsService.Printing;
using RalveDor.Permission;
using static RalveDor.AppForms.WpfNative.FormKit;

namespace RalveDor.AppForms.Settings;

public sealed partial class PrintCenterWpfSurface : UserControl
{
    /// <summary>
    /// Builds the receipt-printers card and stores its controls in fields that other methods read.
    /// ReloadProfileEditors at the end fills the editors from the selected profile, which only
    /// works because _cboProfile and _txtCopies are already assigned by then.
    /// </summary>
    private UIElement BuildSettingsPanel()
    {
        var page = new StackPanel();
        page.Children.Add(ComboField(PrintCenterWpfMessages.ProfileLabel, out _cboProfile));
        _cboProfile.MinWidth = 220;
        // Items are ComboBoxItem objects whose value is read back through
        // ControlFactory.GetComboBoxValue, so no member paths are set.
        _cboProfile.DisplayMemberPath = string.Empty;
        _cboProfile.SelectedValuePath = string.Empty;
        foreach (var profile in BuildProfiles())
            _cboProfile.Items.Add(ControlFactory.CreateComboBoxItem(profile.Caption, profile.Key));
        // The first profile is selected before the handler is attached, so this initial selection
        // does not raise OnProfileSelectionChanged.
        _cboProfile.SelectedIndex = 0;
        _cboProfile.SelectionChanged += OnProfileSelectionChanged;
        _profileEditors = new StackPanel();
        page.Children.Add(_profileEditors);

        _lblPaper = new TextBlock { FontSize = 12, Foreground = TextBrush(), Margin = new Thickness(0, 0, 0, 8) };
        _profileEditors.Children.Add(_lblPaper);

        var printerPanel = ComboField(PrintCenterWpfMessages.PrinterLabel, out _cboPrinter);
        _cboPrinter.MinWidth = 200;
        _cboPrinter.DisplayMemberPath = string.Empty;
        _cboPrinter.SelectedValuePath = string.Empty;
        _cboPrinter.SelectionChanged += OnPrinterSelectionChanged;
        var copiesPanel = NumberField(PrintCenterWpfMessages.CopiesLabel, out _txtCopies);
        // Copies are committed when the box loses focus, not on each keystroke.
        _txtCopies.LostFocus += OnCopiesChanged;
        _profileEditors.Children.Add(FormRow(printerPanel, copiesPanel));
        _lblPrinterNote = ControlFactory.CreateHintText(string.Empty);
        _lblPrinterNote.Margin = new Thickness(2, -4, 2, 6);
        _profileEditors.Children.Add(_lblPrinterNote);

        // Both toggles are editable only when _canEdit is true; their callbacks write to the
        // active profile.
        _profileEditors.Children.Add(ControlFactory.CreateSettingRowWithToggle(PrintCenterWpfMessages.PreviewBeforePrintText, PrintCenterWpfMessages.PreviewBeforePrintHint, true, SetProfilePreviewEnabled, out _tglProfilePreview, AppearanceLayout.Machine, _canEdit, true, null));
        _profileEditors.Children.Add(ControlFactory.CreateSettingRowWithToggle(PrintCenterWpfMessages.LandscapeText, PrintCenterWpfMessages.LandscapeHint, false, SetProfileLandscape, out _tglProfileLandscape, AppearanceLayout.Machine, _canEdit, true, null));
        _profileEditors.Children.Add(ControlFactory.CreateSectionHeading(PrintCenterWpfMessages.MarginsLabel));
        // Each margin box is checked against 0–100 on LostFocus; the set and get lambdas choose
        // which PrintConfig property is written and compared.
        _profileEditors.Children.Add(FormRow(
            CreateMarginField(PrintCenterWpfMessages.MarginRightLabel, out _txtMarginRight, (cfg, value) => cfg.MarginRightMm = value, cfg => cfg.MarginRightMm),
            CreateMarginField(PrintCenterWpfMessages.MarginLeftLabel, out _txtMarginLeft, (cfg, value) => cfg.MarginLeftMm = value, cfg => cfg.MarginLeftMm),
            CreateMarginField(PrintCenterWpfMessages.MarginTopLabel, out _txtMarginTop, (cfg, value) => cfg.MarginTopMm = value, cfg => cfg.MarginTopMm),
            CreateMarginField(PrintCenterWpfMessages.MarginBottomLabel, out _txtMarginBottom, (cfg, value) => cfg.MarginBottomMm = value, cfg => cfg.MarginBottomMm)));

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var refresh = SecondaryButton(PrintCenterWpfMessages.RefreshPrintersButton, 165);
        refresh.Margin = new Thickness(0, 0, 10, 0);
        refresh.Click += OnRefreshPrintersClicked;
        row.Children.Add(refresh);
        // Refresh is always offered, but applying the current receipt settings is added only for
        // users who can edit.
        if (_canEdit)
        {
            var apply = SecondaryButton(PrintCenterWpfMessages.ApplyCurrentReceiptButton, 215);
            apply.Click += (s, e) => ApplyCurrentReceiptSettings(s, e);
            row.Children.Add(apply);
        }
        page.Children.Add(row);
        ReloadProfileEditors();
        return ControlFactory.CreateExpanderCard(PrintCenterWpfMessages.ReceiptPrintersCardTitle, PrintCenterWpfMessages.ReceiptPrintersCardSubtitle, PrintCenterWpfMessages.ProfilesCardHint, page, false);
    }

    /// <summary>
    /// The out parameter is copied to a local because C# lambdas cannot capture out parameters; the
    /// handler validates that box and saves through the given setter.
    /// </summary>
    private FrameworkElement CreateMarginField(string caption, out TextBox box, Action<PrintConfig, int> set, Func<PrintConfig, int> get)
    {
        var panel = NumberField(caption, out box);
        var field = box;
        field.LostFocus += (s, e) => ValidateNumberInput(field, 0, 100, caption, set, get);
        return panel;
    }

    /// <summary>
    /// Falls back to the receipt profile key when the combo is not built yet or its value is blank
    /// or whitespace.
    /// </summary>
    private string GetActiveProfileKey()
    {
        var key = (_cboProfile != null ? ControlFactory.GetComboBoxValue(_cboProfile) : null);
        if (!string.IsNullOrWhiteSpace(key)) return key;
        return ReceiptProfiles.ReceiptKey;
    }

    private string GetSelectedProfileCaption()
    {
        var item = _cboProfile != null ? _cboProfile.SelectedItem as ComboBoxItem : null;
        return item != null ? System.Convert.ToString(item.Content) : string.Empty;
    }

    /// <summary>
    /// Matches the active key case-insensitively against the profile catalog. An unknown key gets a
    /// synthetic profile that uses the key as its caption with an "80mm" default size, so a reset
    /// still has a size to apply.
    /// </summary>
    private PrintProfile GetOrCreateProfile()
    {
        var key = GetActiveProfileKey();
        var info = BuildProfiles().FirstOrDefault(profile => string.Equals(profile.Key, key, StringComparison.OrdinalIgnoreCase));
        if (info == null)
        {
            info = new PrintProfile { Key = key, Caption = key, DefaultSize = "80mm" };
        }
        return info;
    }

    /// <summary>
    /// A saved custom profile is used as it stands. Otherwise the source is GetProfileOrGlobal or a
    /// new PrintConfig, and its report size is replaced by the catalog DefaultSize when one is set.
    /// The result is a new object, so callers can change it freely before saving.
    /// </summary>
    private static PrintConfig BuildPrintConfig(string key)
    {
        var custom = PrintProfiles.TryGetProfile(key);
        var source = custom ?? PrintProfiles.GetProfileOrGlobal(key) ?? new PrintConfig();
        var size = source.ReportSize;
        if (custom == null)
        {
            var profile = BuildProfiles().FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            if (profile != null && !string.IsNullOrWhiteSpace(profile.DefaultSize))
            {
                size = profile.DefaultSize;
            }
        }
        return new PrintConfig
        {
            PrinterName = source.PrinterName,
            ReportSize = size,
            Landscape = source.Landscape,
            MarginLeftMm = source.MarginLeftMm,
            MarginRightMm = source.MarginRightMm,
            MarginTopMm = source.MarginTopMm,
            MarginBottomMm = source.MarginBottomMm,
            Copies = source.Copies <= 0 ? 1 : source.Copies,
            ShowPreview = source.ShowPreview
        };
    }

    private void ReloadProfileEditors()
    {
        // Calls made before BuildSettingsPanel has created the editors, such as from the
        // printer-loading continuation, are ignored.
        if (_cboProfile == null || _txtCopies == null) return;
        RunWithoutEvents(LoadSelectedProfile);
    }

    /// <summary>
    /// Fills a printer combo whose first item is the system default with an empty value. A
    /// configured printer missing from the installed list is added at the end. Example: configured
    /// " P2 " with installed {P1} gives Default, P1, "P2" plus the not-installed suffix, and P2 is
    /// selected.
    /// </summary>
    private void PopulatePrinterList(ComboBox combo, string rawPrinter)
    {
        if (combo == null) return;
        combo.Items.Clear();
        combo.Items.Add(ControlFactory.CreateComboBoxItem(PrintCenterWpfMessages.PrinterSystemDefault, string.Empty));
        foreach (var printer in _installedPrinters ?? new string[0])
        {
            combo.Items.Add(ControlFactory.CreateComboBoxItem(printer, printer));
        }
        var clean = (rawPrinter ?? string.Empty).Trim();
        if (clean.Length > 0)
        {
            var foundInInstalled = (_installedPrinters ?? new string[0]).Any(installed => string.Equals(installed, clean, StringComparison.OrdinalIgnoreCase));
            // The not-installed suffix is added only once the installed list has loaded; before
            // that, the configured name is shown bare.
            if (!foundInInstalled) combo.Items.Add(ControlFactory.CreateComboBoxItem(clean + (_installedPrinters == null ? string.Empty : PrintCenterWpfMessages.PrinterConfiguredNotInstalledSuffix), clean));
        }
        // An empty trimmed value selects the default item.
        ControlFactory.SelectComboBoxValue(combo, clean);
    }

    /// <summary>
    /// Unlike PopulatePrinterList, it enumerates printers synchronously through
    /// GetInstalledPrinters while _installedPrinters is still null. It checks for duplicates
    /// against the Tag values already in the combo.
    /// </summary>
    private void PopulateCleanPrinterList(ComboBox combo, string rawPrinter)
    {
        if (combo == null) return;
        combo.Items.Clear();
        combo.Items.Add(ControlFactory.CreateComboBoxItem(PrintCenterWpfMessages.PrinterWindowsDefault, string.Empty));
        foreach (var printer in _installedPrinters ?? GetInstalledPrinters())
        {
            combo.Items.Add(ControlFactory.CreateComboBoxItem(printer, printer));
        }
        var cleanPrinter = (rawPrinter ?? string.Empty).Trim();
        if (cleanPrinter.Length > 0 && combo.Items.OfType<ComboBoxItem>().All(item => !string.Equals(System.Convert.ToString(item.Tag), cleanPrinter, StringComparison.OrdinalIgnoreCase)))
        {
            combo.Items.Add(ControlFactory.CreateComboBoxItem(cleanPrinter + (_installedPrinters == null ? string.Empty : PrintCenterWpfMessages.PrinterNotInstalledSuffix), cleanPrinter));
        }
        ControlFactory.SelectComboBoxValue(combo, cleanPrinter);
    }

    /// <summary>
    /// Chooses one note in priority order. With no printer, page profiles warn when the Windows
    /// default is described as a roll printer. A printer that is not installed gets a warning,
    /// checked only once the list has loaded. A page profile pointed at a roll printer gets a roll
    /// note. Otherwise one specific profile key gets its own note and every other key clears the
    /// label.
    /// </summary>
    private void UpdatePrinterNote()
    {
        if (_lblPrinterNote == null || _cboPrinter == null) return;
        var printer = ControlFactory.GetComboBoxValue(_cboPrinter);
        var key = GetActiveProfileKey();
        // A page profile is any key the resolver identifies as neither a roll profile nor a label
        // profile.
        var isPageProfile = !MelroliaPrintTargetResolver.IsRollProfileKey(key) && !MelroliaPrintTargetResolver.IsLabelProfileKey(key);
        if (string.IsNullOrWhiteSpace(printer))
        {
            var note = PrintCenterWpfMessages.NoPrinterSelectedNote;
            if (isPageProfile)
            {
                var windowsDefault = MelroliaPrintTargetResolver.SafeWindowsDefaultPrinter();
                var rollDescription = MelroliaPrintTargetResolver.DescribeRollPrinter(windowsDefault, null);
                if (rollDescription != null)
                {
                    note = PrintCenterWpfMessages.DefaultRollPrinterPrefix + windowsDefault + PrintCenterWpfMessages.RollPrinterInfix + rollDescription + PrintCenterWpfMessages.DefaultRollPrinterSuffix;
                }
            }
            _lblPrinterNote.Text = note;
            return;
        }
        if (_installedPrinters != null && !_installedPrinters.Any(installed => string.Equals(installed, printer, StringComparison.OrdinalIgnoreCase)))
        {
            _lblPrinterNote.Text = PrintCenterWpfMessages.PrinterNotInstalledNote;
            return;
        }
        if (isPageProfile && MelroliaPrintTargetResolver.DescribeRollPrinter(printer, null) != null)
        {
            _lblPrinterNote.Text = PrintCenterWpfMessages.RollPrinterPrefix + printer + PrintCenterWpfMessages.RollPrinterInfix + MelroliaPrintTargetResolver.DescribeRollPrinter(printer, null) + PrintCenterWpfMessages.RollPrinterSuffix;
            return;
        }
        _lblPrinterNote.Text = IsSameText(key, PrintCenterWpfMessages.PrinterNoteProfileKey) ? PrintCenterWpfMessages.PrinterNoteForProfile : string.Empty;
    }

    /// <summary>
    /// Discovery runs on the thread pool. The continuation is scheduled on the caller's
    /// synchronization context, so the field, toast and editors are updated on that thread; this
    /// method therefore has to be called from the UI thread.
    /// </summary>
    private void LoadInstalledPrinters(bool showToast)
    {
        Task.Run(InstalledPrinterDiscovery.GetInstalledPrinterNames)
            .ContinueWith(task =>
            {
                if (task.IsCanceled || task.IsFaulted)
                {
                    // Failure stores an empty array rather than null, so the list counts as loaded
                    // and configured printers then show the not-installed suffix.
                    _installedPrinters = new string[0];
                    _toast.Show(PrintCenterWpfMessages.LoadPrintersFailedToast, false);
                }
                else
                {
                    _installedPrinters = task.Result ?? new string[0];
                    if (showToast) _toast.Show(string.Format(PrintCenterWpfMessages.RefreshedCountFormat, _installedPrinters.Length), true);
                }
                // Editors are refilled on both success and failure so the printer combo and note
                // reflect the new list.
                ReloadProfileEditors();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Reads the profile's current settings, applies one change and saves the full config. The
    /// change is skipped while editors are being loaded or when the key is blank.
    /// clearScopePreviewOverride is passed through to SaveProfile.
    /// </summary>
    private void MutateProfile(string key, string failureMessage, Action<PrintConfig> mutate, bool clearScopePreviewOverride = false)
    {
        if (_loading || string.IsNullOrWhiteSpace(key)) return;
        SaveWithToast(failureMessage, () =>
        {
            var cfg = BuildPrintConfig(key);
            mutate(cfg);
            PrintProfiles.SaveProfile(key, cfg, clearScopePreviewOverride);
        });
    }

    private void MutateActiveProfile(string timeoutMessage, Action<PrintConfig> mutate, bool clearScopePreviewOverride = false)
    {
        var key = GetActiveProfileKey();
        // The failure message combines the caller's text with the selected profile's caption.
        MutateProfile(key, timeoutMessage + PrintCenterWpfMessages.WriteFailedInfix + GetSelectedProfileCaption() + PrintCenterWpfMessages.WriteFailedSuffix, mutate, clearScopePreviewOverride);
    }

    /// <summary>
    /// Parses with the invariant culture first, then the current culture. Unparsable text shows a
    /// range toast and restores the stored value. Valid values are clamped, so "150" becomes 100
    /// and "-5" becomes 0, and the box shows the clamped number.
    /// </summary>
    private void ValidateNumberInput(TextBox box, int min, int max, string caption, Action<PrintConfig, int> set, Func<PrintConfig, int> get)
    {
        if (_loading) return;
        var raw = (box.Text ?? string.Empty).Trim();
        int value;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && !int.TryParse(raw, out value))
        {
            _toast.Show(caption + PrintCenterWpfMessages.MarginMustBeBetweenInfix + min.ToString() + PrintCenterWpfMessages.MarginAndInfix + max.ToString() + PrintCenterWpfMessages.MmSuffix, false);
            box.Text = get(BuildPrintConfig(GetActiveProfileKey())).ToString(CultureInfo.InvariantCulture);
            return;
        }
        if (value < min) value = min;
        if (value > max) value = max;
        if (box.Text != value.ToString(CultureInfo.InvariantCulture)) box.Text = value.ToString(CultureInfo.InvariantCulture);
        // Saving is skipped when the clamped value already equals the stored one, which avoids a
        // write each time a box loses focus unchanged.
        if (get(BuildPrintConfig(GetActiveProfileKey())) == value) return;
        MutateActiveProfile(caption, cfg => set(cfg, value), false);
    }

    /// <summary>
    /// Restores the active profile's defaults: the catalog size, portrait orientation, zero
    /// margins, one copy and preview on. The printer name is kept. The rows are then rebuilt with
    /// InitializeRows.
    /// </summary>
    private void ResetActiveProfile()
    {
        var info = GetOrCreateProfile();
        SaveWithToast(PrintCenterWpfMessages.ResetTimeout + info.Caption + PrintCenterWpfMessages.ResetFailed, () =>
        {
            var cfg = BuildPrintConfig(info.Key);
            cfg.ReportSize = info.DefaultSize;
            cfg.Landscape = false;
            cfg.MarginLeftMm = 0;
            cfg.MarginRightMm = 0;
            cfg.MarginTopMm = 0;
            cfg.MarginBottomMm = 0;
            cfg.Copies = 1;
            cfg.ShowPreview = true;
            PrintProfiles.SaveProfile(info.Key, cfg, false);
        });
        InitializeRows();
    }

    /// <summary>
    /// The target is the profile's printer or, failing that, the system default; a Win32Exception
    /// while reading the default counts as having no printer.
    /// </summary>
    private void PrintTestPage(string key)
    {
        var cfg = BuildPrintConfig(key);
        var target = cfg.PrinterName;
        if (string.IsNullOrWhiteSpace(target))
        {
            try { target = new PrinterSettings().PrinterName; }
            catch (Win32Exception) { target = null; }
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            _toast.Show(PrintCenterWpfMessages.NoPrinterForTest, false);
            return;
        }
        var printerForJob = target;
        // The test job receives the whole cfg; the resolved target is used only for the no-printer
        // check and the success toast.
        Task.Run(() => { PrintCenterWpfTester.RunAlignmentTestPrint(null, cfg); }).ContinueWith(task =>
        {
            if (task.IsCanceled || task.IsFaulted) _toast.Show(PrintCenterWpfMessages.TestFailed, false);
            else _toast.Show(string.Format(PrintCenterWpfMessages.TestSubmittedFormat, printerForJob), true);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// _columns is cleared before the two panels are added, so rebuilding does not duplicate them.
    /// </summary>
    private UIElement BuildColumns()
    {
        var columns = _columns;
        columns.Children.Clear();
        columns.Children.Add(BuildPosGeneralTab());
        columns.Children.Add(BuildInvoiceOptionsPanel());
        return ControlFactory.WrapInScrollViewer(columns);
    }

    /// <summary>
    /// Builds the POS column: the receipt template picker, the general policy toggles, an optional
    /// production-orders toggle, and buttons for testing and applying receipt settings.
    /// </summary>
    private UIElement BuildPosGeneralTab()
    {
        var page = new StackPanel();
        page.Children.Add(ControlFactory.CreateHintText(PrintCenterWpfMessages.PosTemplateLabel));
        page.Children.Add(ComboField(PrintCenterWpfMessages.ReceiptPrintersFieldLabel, out _cboPosGeneralTab2));
        _cboPosGeneralTab2.MinWidth = 200;
        _cboPosGeneralTab2.DisplayMemberPath = string.Empty;
        _cboPosGeneralTab2.SelectedValuePath = string.Empty;
        // Templates are filtered against the current POS template code, and that saved code is
        // selected before the save handler is attached, so loading does not trigger a save.
        foreach (var tpl in FilterTemplatesForMode(MelroliaPrintTemplateCatalog.PosReceiptTemplates, MelroliaPrintCenterService.GetPosGeneralTemplateCode()))
        {
            _cboPosGeneralTab2.Items.Add(ControlFactory.CreateComboBoxItem(tpl.Text, tpl.Value));
        }
        ControlFactory.SelectComboBoxValue(_cboPosGeneralTab2, MelroliaPrintCenterService.GetPosGeneralTemplateCode());
        _cboPosGeneralTab2.IsEnabled = _canEdit;
        _cboPosGeneralTab2.SelectionChanged += (s, e) => SavePosGeneralTemplate();

        page.Children.Add(ControlFactory.CreateSectionHeading(PrintCenterWpfMessages.PolicyLabelGeneral));

        // tglAutoPos stays null when POS is disabled and its row is never added.
        ToggleButton tglAutoPos = null;
        ToggleButton tglAutoPro;
        if (IsPosEnabled())
        {
            page.Children.Add(ControlFactory.CreateSettingRowWithToggle(PrintCenterWpfMessages.MoveMouseLabel, PrintCenterWpfMessages.MoveMouseText, SettingsStore.IsPrimaryFlagEnabled(), v => MelroliaPrintCenterService.SaveCenterMousePos(v), out tglAutoPos, AppearanceLayout.User, _canEdit, true, null));
        }
        var supportsProductionOrders = MelroliaBusinessTypeService.IsPrepOrdersVisible();
        page.Children.Add(ControlFactory.CreateSettingRowWithToggle(PrintCenterWpfMessages.GeneralSettingsLabel, PrintCenterWpfMessages.InvoicesAtSameTimeText, AppSettings2.Default.InvPrintChecked, v => MelroliaPrintCenterService.SaveCheckBoxInvWithPro(v), out tglAutoPro, AppearanceLayout.User, _canEdit, supportsProductionOrders, null));
        // The production-orders toggle needs both _canEdit and its own edit permission.
        var posGeneralTabEditable = _canEdit && PermissionService.For("Settings_Form_PrintFlags_PosGeneralTab").CanEdit;
        if (supportsProductionOrders)
        {
            var printAllEmployeesSaved = MelroliaSettingsService.GetBool(RalveDor.Models.PrintSessionContext.PrintAllEmployeesSettingKey, false);
            page.Children.Add(ControlFactory.CreateSettingRowWithToggle(PrintCenterWpfMessages.ProductionOrdersLabel, PrintCenterWpfMessages.ProductionOrdersText, printAllEmployeesSaved, v => MelroliaPrintCenterService.SavePrintAllEmployees(v), out _, AppearanceLayout.Company, posGeneralTabEditable, false, null));
        }

        var actionRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 4) };
        var btnTest = SecondaryButton(PrintCenterWpfMessages.TestReceiptButton, 215);
        btnTest.Margin = new Thickness(0, 0, 8, 4);
        // Saves the selected template first, then prints through the receipt profile when a POS
        // printer path is configured, or through the tester with the selected POS code and receipt
        // size otherwise.
        btnTest.Click += (s, e) =>
        {
            SaveSelectedReceiptTemplateSetting();
            if (!string.IsNullOrWhiteSpace(AppSettings2.Default.PosPrinterNamePath))
            {
                PrintTestPage(ReceiptProfiles.ReceiptKey);
            }
            else
            {
                PrintCenterWpfTester.Test(null, ReceiptProfiles.SelectedPosCode, ReportSize.For(ReceiptProfiles.ReceiptKey));
            }
        };
        actionRow.Children.Add(btnTest);

        // The accent-styled apply button appears only when HasSectorGroup is true, independent of
        // _canEdit.
        if (HasSectorGroup())
        {
            var applyBtn = ActionButton(PrintCenterWpfMessages.ApplyCurrentReceiptButton, FormKit.PrimaryBrush(), Brushes.White, 250);
            applyBtn.Margin = new Thickness(0, 0, 0, 4);
            applyBtn.Click += (s, e) => ApplyCurrentReceiptSettings(s, e);
            actionRow.Children.Add(applyBtn);
        }

        page.Children.Add(actionRow);

        // The card's reset action reloads installed printers without showing the count toast.
        return ControlFactory.CreateResettableCard(PrintCenterWpfMessages.ReceiptSettingsCardTitle, PrintCenterWpfMessages.ReceiptSettingsCardSubtitle, PrintCenterWpfMessages.ReceiptSettingsCardHint, page, () => LoadInstalledPrinters(false), _canEdit);
    }
}
