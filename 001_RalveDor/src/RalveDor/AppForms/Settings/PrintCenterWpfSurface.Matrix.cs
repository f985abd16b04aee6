/*
 * Builds the print-settings matrix: a header row and one row per print profile, each with a
 * template thumbnail and paper label, a template picker or read-only template name, a printer
 * picker with a connection badge, a copies box, a preview toggle and a test button.
 * CreateTemplateRow creates a row's controls, hands them to a PrintConfigEditor, records them as a
 * MatrixRow in _matrixRows, and calls RefreshRow to fill them from the profile's saved config.
 * Change handlers are attached only after that first refresh. Test printing goes through
 * PrintTemplate, which chooses between a sample invoice preview, the invoice report printer and a
 * plain test page. BuildProfiles assembles the profile list, adding some groups only when feature
 * checks pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Report;
using RalveDor.Classes;
using RalveDor.Models;
using ItemEditor;
using Localization2;

namespace RalveDor.AppForms.Settings
{
    public sealed partial class PrintCenterWpfSurface
    {
        /// <summary>
        /// Header and data rows share this six-column layout so their cells line up: three
        /// proportional columns with minimum widths, then fixed 68, 80 and 118 pixel columns. The
        /// column minimums add up to 816 (170+185+195+68+80+118), but the grid itself will not
        /// shrink below 860.
        /// </summary>
        private static Grid CreateRowGrid(Thickness margin)
        {
            return new Grid {
                Margin = margin,
                MinWidth = 860,
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star), MinWidth = 170 },
                    new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star), MinWidth = 185 },
                    new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star), MinWidth = 195 },
                    new ColumnDefinition { Width = new GridLength(68d) },
                    new ColumnDefinition { Width = new GridLength(80d) },
                    new ColumnDefinition { Width = new GridLength(118d) }
                }
            };
        }

        /// <summary>
        /// Places one caption per column, 0 to 5, in the same order CreateTemplateRow fills its
        /// cells. The rounded top corners and bottom line make the header read as the top of the
        /// matrix.
        /// </summary>
        private static UIElement CreateHeaderRow()
        {
            var header = new Border {
                Background = FormKit.ReadOnlyFieldBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(10, 8, 10, 8)
            };
            var grid = CreateRowGrid(new Thickness(0));
            AddToGridCell(grid, CreateHeaderText(UiStrings.IAx()), 0, 0);
            AddToGridCell(grid, CreateHeaderText(UiStrings.IAY()), 0, 1);
            AddToGridCell(grid, CreateHeaderText(UiStrings.IAy()), 0, 2);
            // The last three captions are centered because the copies box and test button beneath
            // them are centered too.
            AddToGridCell(grid, CreateHeaderText(UiStrings.IAZ(), System.Windows.HorizontalAlignment.Center), 0, 3);
            AddToGridCell(grid, CreateHeaderText(UiStrings.DVm(), System.Windows.HorizontalAlignment.Center), 0, 4);
            AddToGridCell(grid, CreateHeaderText(UiStrings.IAz(), System.Windows.HorizontalAlignment.Center), 0, 5);
            header.Child = grid;
            return header;
        }

        /// <summary>
        /// Alignment defaults to left, so only the last three header cells pass a value.
        /// </summary>
        private static TextBlock CreateHeaderText(string text, System.Windows.HorizontalAlignment horizontalAlignment = System.Windows.HorizontalAlignment.Left)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.MutedBrush(),
                HorizontalAlignment = horizontalAlignment,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        /// <summary>
        /// getTemplateCode is read here and again on every RefreshRow. A null setTemplate or null
        /// templateOptions gives a read-only template cell, and templateDisplayText replaces the
        /// catalog name only in that read-only cell. getProfileKey selects which saved print config
        /// fills the printer, copies and preview controls.
        /// </summary>
        private UIElement CreateTemplateRow(
            string title,
            System.Collections.Generic.IEnumerable<MelroliaPrintTemplateOption> templateOptions,
            Func<string> getTemplateCode,
            Action<string> setTemplate,
            Func<string> getProfileKey,
            Action previewHandler,
            string templateDisplayText = null)
        {
            // The editor holds this row's controls and the callbacks its event handlers use, so
            // each row's handlers act only on their own row.
            var editor = new PrintConfigEditor();
            editor.owner = this;
            editor.title = title;
            editor.previewHandler = previewHandler;
            editor.setTemplate = setTemplate;
            var border = new Border
            {
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 7, 10, 7)
            };
            var grid = CreateRowGrid(new Thickness(0));

            // A null getter falls back to UiStrings.OQ(). A code matching UiStrings.BLp() is
            // replaced by the POS general template code, but only for the thumbnail and paper
            // label. The combo is still selected with the unreplaced currentTemplateCode.
            // RefreshRow repeats this same rule.
            var currentTemplateCode = getTemplateCode != null ? getTemplateCode() : UiStrings.OQ();
            var effectiveTemplateCode = IsSameText(currentTemplateCode, UiStrings.BLp())
                ? MelroliaPrintCenterService.GetPosGeneralTemplateCode()
                : currentTemplateCode;

            var typePanel = new Grid { Margin = new Thickness(0, 0, 8, 0) };
            typePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50d) });
            typePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            // The thumbnail is tagged with UiStrings.IaA() so SetCellContent can find and replace
            // it when the template changes.
            var avatar = ControlFactory.CreatePrintTemplateThumbnail(effectiveTemplateCode);
            avatar.Tag = UiStrings.IaA();
            Grid.SetColumn(avatar, 0);
            typePanel.Children.Add(avatar);
            var infoPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            infoPanel.Children.Add(new TextBlock {
                Text = editor.title,
                FontSize = 12.2,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                TextWrapping = TextWrapping.Wrap
            });
            // The paper label is the report size resolved from the effective template, not from
            // the raw code, so the BLp substitution changes what it shows.
            var paperLabel = new TextBlock
            {
                Text = UiStrings.HEL() + ResolveDocumentKey(MelroliaPrintCenterService.ResolveReportSizeFromTemplate(effectiveTemplateCode)),
                FontSize = 10.8,
                Foreground = FormKit.MutedBrush()
            };
            infoPanel.Children.Add(paperLabel);
            Grid.SetColumn(infoPanel, 1);
            typePanel.Children.Add(infoPanel);
            AddToGridCell(grid, typePanel, 0, 0);

            // tplCombo stays null unless both the options and a setter exist. A null
            // MatrixRow.TemplateCombo tells RefreshRow to skip reselecting, and the handler
            // attachment below is skipped too.
            editor.tplCombo = null;
            if (templateOptions != null && editor.setTemplate != null)
            {
                editor.tplCombo = ControlFactory.CreateComboBox();
                editor.tplCombo.MinWidth = 175;
                editor.tplCombo.Margin = new Thickness(0, 0, 8, 0);
                editor.tplCombo.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                editor.tplCombo.IsEnabled = _canEdit;
                foreach (var option in templateOptions)
                {
                    editor.tplCombo.Items.Add(ControlFactory.CreateComboBoxItem(option.Text, option.Value));
                }
                // The selection is made before SelectionChanged is subscribed, so this initial
                // choice does not call setTemplate.
                ControlFactory.SelectComboBoxValue(editor.tplCombo, currentTemplateCode);
                AddToGridCell(grid, editor.tplCombo, 0, 1);
            }
            else
            {
                var templateReadOnly = new Border
                {
                    Background = FormKit.ReadOnlyFieldBrush(),
                    BorderBrush = FormKit.LineBrush(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 5, 8, 5),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = templateDisplayText ?? MelroliaPrintTemplateCatalog.GetDisplayName(currentTemplateCode),
                        FontSize = 11.6,
                        Foreground = FormKit.TextBrush(),
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                AddToGridCell(grid, templateReadOnly, 0, 1);
            }

            var priPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The printer combo is always created but starts empty; RefreshRow fills its items
            // through PopulatePrinterList.
            editor.printerCombo = ControlFactory.CreateComboBox();
            editor.printerCombo.MinWidth = 175;
            editor.printerCombo.IsEnabled = _canEdit;
            // The badge and its text start unstyled; ApplyPrinterStatus sets their colors and
            // wording on every refresh.
            var connectionText = new TextBlock { FontSize = 10.4, FontWeight = FontWeights.SemiBold };
            var connectionBadge = new Border {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = connectionText
            };
            priPanel.Children.Add(editor.printerCombo);
            priPanel.Children.Add(connectionBadge);
            AddToGridCell(grid, priPanel, 0, 2);

            // The copies value is taken only when the box loses focus (OnCopiesChanged), not on
            // every keystroke.
            editor.copiesBox = new System.Windows.Controls.TextBox {
                Width = 52,
                Height = 30,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                BorderBrush = FormKit.LineBrush(),
                IsEnabled = _canEdit
            };
            AddToGridCell(grid, editor.copiesBox, 0, 3);

            // binding is cleared before the toggle is created and assigned only once every control
            // exists. The toggle starts unchecked; its real state comes from RefreshRow.
            editor.binding = null;
            ToggleButton previewToggle = ControlFactory.CreateToggleSwitch(false, editor.OnPreviewToggled, _canEdit, null);
            AddToGridCell(grid, previewToggle, 0, 4);

            var testButton = FormKit.SecondaryButton(UiStrings.Iaa(), 112);
            testButton.Height = 30;
            testButton.FontSize = 11.2;
            testButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            testButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            testButton.Click += editor.InvokePreview;
            AddToGridCell(grid, testButton, 0, 5);

            // RowGrid points to the inner type panel rather than the whole row grid, because that
            // panel holds the thumbnail SetCellContent swaps.
            editor.binding = new MatrixRow {
                Title = editor.title,
                GetTemplateCode = getTemplateCode,
                GetProfileKey = getProfileKey,
                RowGrid = typePanel,
                PaperLabel = paperLabel,
                TemplateCombo = editor.tplCombo,
                PrinterCombo = editor.printerCombo,
                ConnectionBadge = connectionBadge,
                ConnectionText = connectionText,
                CopiesBox = editor.copiesBox,
                PreviewToggle = previewToggle
            };
            // The row is registered and filled before the SelectionChanged and LostFocus handlers
            // below are attached. This keeps the values RefreshRow pushes into the controls from
            // being handled as user edits.
            _matrixRows.Add(editor.binding);
            RefreshRow(editor.binding);

            if (editor.tplCombo != null && editor.setTemplate != null)
            {
                editor.tplCombo.SelectionChanged += editor.OnTemplateSelected;
            }
            editor.printerCombo.SelectionChanged += editor.OnPrinterSelected;
            editor.copiesBox.LostFocus += editor.OnCopiesChanged;

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Rereads the template and profile through the row's getters and pushes them into the
        /// existing controls. This lets a row be refreshed after settings change without being
        /// rebuilt.
        /// </summary>
        private void RefreshRow(MatrixRow binding)
        {
            var currentTemplateCode = binding.GetTemplateCode != null
                ? binding.GetTemplateCode()
                : UiStrings.OQ();
            var effectiveTemplateCode = IsSameText(currentTemplateCode, UiStrings.BLp())
                ? MelroliaPrintCenterService.GetPosGeneralTemplateCode()
                : currentTemplateCode;
            if (binding.TemplateCombo != null)
            {
                ControlFactory.SelectComboBoxValue(binding.TemplateCombo, currentTemplateCode);
            }
            SetCellContent(binding.RowGrid, effectiveTemplateCode);
            binding.PaperLabel.Text = UiStrings.HEL() + ResolveDocumentKey(MelroliaPrintCenterService.ResolveReportSizeFromTemplate(effectiveTemplateCode));

            // A null profile getter falls back to UiStrings.Ng(), the first profile key
            // BuildProfiles adds.
            var profileKey = binding.GetProfileKey != null ? binding.GetProfileKey() : UiStrings.Ng();
            var profileConfig = BuildPrintConfig(profileKey);
            // Profiles keyed BlU or BlK count as kiosk profiles: their copies box and preview
            // toggle are disabled below even when the user may edit, and tooltips give the reason.
            var isKioskProfile = IsSameText(profileKey, UiStrings.BlU()) || IsSameText(profileKey, UiStrings.BlK());
            var installedPrinter = profileConfig.PrinterName;
            // Only for the BLL and BLl profiles, which BuildProfiles adds only when
            // HasPosOrSectorGroup passes: a blank configured printer falls back to this machine's
            // receipt printer when one is set. The fallback affects only what is displayed; the
            // config is not changed here.
            if (string.IsNullOrWhiteSpace(installedPrinter) && (IsSameText(profileKey, UiStrings.BLL()) || IsSameText(profileKey, UiStrings.BLl())))
            {
                var machinePrinter = PosTerminalService.GetCurrentMachineReceiptPrinterName();
                if (!string.IsNullOrWhiteSpace(machinePrinter))
                {
                    installedPrinter = machinePrinter;
                }
            }
            PopulatePrinterList(binding.PrinterCombo, installedPrinter);
            ApplyPrinterStatus(binding.ConnectionBadge, binding.ConnectionText, installedPrinter);
            // Copies below 1 are shown as 1. For example, a saved value of 0 displays "1".
            binding.CopiesBox.Text = System.Math.Max(1, profileConfig.Copies).ToString(CultureInfo.InvariantCulture);
            binding.CopiesBox.IsEnabled = _canEdit && !isKioskProfile;
            binding.CopiesBox.ToolTip = isKioskProfile ? UiStrings.IaB() : null;
            binding.PreviewToggle.IsChecked = profileConfig.ShowPreview;
            binding.PreviewToggle.IsEnabled = _canEdit && !isKioskProfile;
            // Non-kiosk rows also get a tooltip (UiStrings.Iab()), while kiosk rows get the lock
            // reason instead.
            binding.PreviewToggle.ToolTip = isKioskProfile ? UiStrings.IaC() : UiStrings.Iab();
        }

        /// <summary>
        /// Sets the badge to one of three states: blank name, name not among installed printers, or
        /// found. A found printer gets green styling and text that depends on the connection kind.
        /// Null controls make it a no-op.
        /// </summary>
        private void ApplyPrinterStatus(Border badge, TextBlock label, string printerName)
        {
            if (badge == null || label == null)
            {
                return;
            }

            // A null name is treated as empty and the name is trimmed, so a name of only spaces
            // counts as blank.
            var clean = (printerName ?? string.Empty).Trim();
            // The matcher carries the trimmed name and serves as the predicate over the
            // installed-printer list.
            var matcher = new CleanKeyMatcher { clean = clean };
            if (clean.Length == 0)
            {
                badge.Background = FormKit.SoftInfoBrush();
                badge.BorderBrush = FormKit.SoftInfoBorderBrush();
                badge.BorderThickness = new Thickness(1);
                label.Text = UiStrings.Iac();
                label.Foreground = FormKit.PrimaryBrush();
                return;
            }

            // When _installedPrinters is null the missing-printer check is skipped and the name
            // falls through to the found branch.
            var installedPrinters = _installedPrinters;
            if (installedPrinters != null
                && installedPrinters.Any(matcher.MatchesCleanKey) == false)
            {
                badge.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                badge.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                badge.BorderThickness = new Thickness(1);
                label.Text = UiStrings.IaD();
                label.Foreground = FormKit.DangerBrush();
                return;
            }

            string connectionText;
            // The checks are tried in order and the first match wins. A connection mode matching
            // UiStrings.hLF(), or a name containing UiStrings.El(), gives Iad. Otherwise a name
            // starting with UiStrings.CbQ(), compared ordinally, gives IaE. Anything else gives
            // Iae. A null connection mode is replaced by UiStrings.Ys() before the comparison.
            if (IsSameText(SystemPrintSettingsWpfSurface.ConnectionModeFor(clean) ?? UiStrings.Ys(), UiStrings.hLF()) || clean.Contains(UiStrings.El()))
            {
                connectionText = UiStrings.Iad();
            }
            else if (clean.StartsWith(UiStrings.CbQ(), StringComparison.Ordinal))
            {
                connectionText = UiStrings.IaE();
            }
            else
            {
                connectionText = UiStrings.Iae();
            }
            badge.Background = new SolidColorBrush(Color.FromRgb(236, 253, 245));
            badge.BorderBrush = new SolidColorBrush(Color.FromRgb(167, 243, 208));
            badge.BorderThickness = new Thickness(1);
            label.Text = connectionText;
            label.Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
        }

        /// <summary>
        /// Rows are loaded inside RunWithoutEvents, and diagnostics are built only after every row
        /// is loaded.
        /// </summary>
        private void InitializeRows()
        {
            RunWithoutEvents(LoadPrinterRows);
            BuildDiagnosticsText();
        }

        /// <summary>
        /// Removes the first child tagged as the thumbnail, if any, then adds a fresh one in column
        /// 0. A panel with no tagged thumbnail simply gains one.
        /// </summary>
        private static void SetCellContent(Grid grid, string templateCode)
        {
            if (grid == null)
            {
                return;
            }

            var current = grid.Children.OfType<FrameworkElement>().FirstOrDefault(item => item.Tag is string tag && tag == UiStrings.IaA());
            if (current != null)
            {
                grid.Children.Remove(current);
            }

            var avatar = ControlFactory.CreatePrintTemplateThumbnail(templateCode);
            avatar.Tag = UiStrings.IaA();
            Grid.SetColumn(avatar, 0);
            grid.Children.Add(avatar);
        }

        /// <summary>
        /// Dispatch order is: the BkU template or any internal delivery slip opens a sample
        /// delivery invoice preview. An allowed invoice template that neither starts with
        /// UiStrings.IaF() (case-insensitive) nor matches UiStrings.cjI() goes to the invoice
        /// report printer. Everything else prints the profile's test page.
        /// </summary>
        private void PrintTemplate(string templateCode, string profileKey, bool isDeliveryInternal)
        {
            try
            {
                var normalizedTemplateCode = MelroliaPrintTemplateCatalog.NormalizeTemplateCode(templateCode);
                if (IsSameText(normalizedTemplateCode, UiStrings.BkU()) || isDeliveryInternal)
                {
                    PrintInvoicePreview(false, InvoiceSaleMode.Delivery, normalizedTemplateCode);
                    return;
                }

                if (MelroliaInvoicePrintTemplateService.IsAllowedTemplate(normalizedTemplateCode)
                    && !normalizedTemplateCode.StartsWith(UiStrings.IaF(), StringComparison.OrdinalIgnoreCase)
                    && !IsSameText(normalizedTemplateCode, UiStrings.cjI()))
                {
                    global::App.InvoiceReports.PrintInvoice(normalizedTemplateCode);
                    return;
                }
                PrintTestPage(profileKey);
            }
            catch (Exception ex)
            {
                // Failures are reported through MelroliaUiGuard and not rethrown, so a failed test
                // print leaves the settings surface usable.
                MelroliaUiGuard.Report(ex, UiStrings.Iaf(), UiStrings.IAJ(), UiStrings.IaG(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Fills a sample invoice with fixed numbers and opens it in a report preview.
        /// </summary>
        private void PrintInvoicePreview(bool isRestaurantInternalSlip, InvoiceSaleMode saleMode, string templateCode = null)
        {
            try
            {
                // The sixth column is the line total after discount: 2 x 7500 = 15000, 12000 -
                // 1000 = 11000, and 2 x 2500 = 5000.
                var table = new DataTable(UiStrings.Iag());
                table.Columns.Add(UiStrings.ItemCodeField(), typeof(string));
                table.Columns.Add(UiStrings.ItemNameField(), typeof(string));
                table.Columns.Add(UiStrings.QuantityField(), typeof(decimal));
                table.Columns.Add(UiStrings.PriceField(), typeof(decimal));
                table.Columns.Add(UiStrings.DiscountAltField(), typeof(decimal));
                table.Columns.Add(UiStrings.xe(), typeof(decimal));
                table.Columns.Add(UiStrings.HA(), typeof(string));
                table.Rows.Add(UiStrings.IaH(), UiStrings.HPS(), 2m, 7500m, 0m, 15000m, UiStrings.Iah());
                table.Rows.Add(UiStrings.IaI(), UiStrings.UnknownUnitText(), 1m, 12000m, 1000m, 11000m, UiStrings.EmptyValueText());
                table.Rows.Add(UiStrings.Iai(), UiStrings.IaJ(), 2m, 2500m, 0m, 5000m, UiStrings.Iaj());

                // The totals agree with the sample lines. The gross is 15000 + 12000 + 5000 =
                // 32000, and the 1000 discount leaves a net of 31000. Delivery adds 3000 in
                // expenses, giving 34000, shown as unpaid (paid 0, remaining 34000). Other modes
                // show 31000 paid and 0 remaining. The table number appears only for Hall, and the
                // address and notes only for Delivery.
                var context = new RestInvoicePrintContext
                {
                    CompanyName = string.IsNullOrWhiteSpace(MelroliaCompanyIdentity.NameOrEmpty) ? UiStrings.IaK() : MelroliaCompanyIdentity.NameOrEmpty,
                    CompanyAddress = MelroliaCompanyIdentity.Address ?? UiStrings.Iak(),
                    CompanyPhone = MelroliaCompanyIdentity.Phone ?? UiStrings.hTN(),
                    InvoiceCode = UiStrings.IaL(),
                    InvoiceDate = DateTime.Now,
                    DailyOrderNo = 42,
                    SaleMode = saleMode,
                    OrderTypeNameAr = saleMode == InvoiceSaleMode.TakeAway
                        ? UiStrings.lT()
                        : saleMode == InvoiceSaleMode.Hall ? UiStrings.ls() : UiStrings.lt(),
                    TableNo = saleMode == InvoiceSaleMode.Hall ? UiStrings.Ial() : string.Empty,
                    CashierName = UiStrings.IaM(),
                    CustomerName = saleMode == InvoiceSaleMode.Hall ? UiStrings.EmptyValueText() : UiStrings.Iam(),
                    CustomerPhone = saleMode == InvoiceSaleMode.Hall ? UiStrings.EmptyValueText() : UiStrings.IaN(),
                    CustomerAddress = saleMode == InvoiceSaleMode.Delivery ? UiStrings.Ian() : string.Empty,
                    Notes = saleMode == InvoiceSaleMode.Delivery ? UiStrings.IaO() : string.Empty,
                    Total = 32000,
                    Discount = 1000,
                    ExpensesDocument = saleMode == InvoiceSaleMode.Delivery ? 3000 : 0,
                    Net = saleMode == InvoiceSaleMode.Delivery ? 34000 : 31000,
                    Paid = saleMode == InvoiceSaleMode.Delivery ? 0 : 31000,
                    Remaining = saleMode == InvoiceSaleMode.Delivery ? 34000 : 0,
                    BarcodeValue = UiStrings.IaL(),
                    IsRestaurantInternalSlip = isRestaurantInternalSlip
                };
                // A blank template code defaults to BkU; any other code is normalized first.
                var normalizedTemplateCode = string.IsNullOrWhiteSpace(templateCode)
                    ? UiStrings.BkU()
                    : MelroliaPrintTemplateCatalog.NormalizeTemplateCode(templateCode);
                // Only a customer invoice, not an internal slip, using the Bkv template gets the
                // professional report. It is routed through PrintOrPreview under the BLN profile
                // with preview forced, so nothing prints directly.
                if (!isRestaurantInternalSlip
                    && IsSameText(normalizedTemplateCode, UiStrings.Bkv()))
                {
                    using (var report = new RptRestaurantInvoice80mmProfessional())
                    {
                        report.LoadInvoiceData(table, context);
                        MelroliaPrintCenterService.PrintOrPreview(report, UiStrings.BLN(), new MelroliaPrintOverrides
                        {
                            ForcePreview = true
                        });
                    }

                    return;
                }

                // Every other case uses the smart 80mm report, which receives the internal-slip
                // flag in its constructor and opens straight in the DevExpress ribbon preview
                // dialog. Both reports, and the print tool, are disposed by their using blocks.
                using (var report = new RptRestaurantSmart80mm(isRestaurantInternalSlip))
                {
                    report.BindData(table, context);
                    using (var tool = new DevExpress.XtraReports.UI.ReportPrintTool(report, false))
                    {
                        tool.ShowRibbonPreviewDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, UiStrings.Iao(), UiStrings.IAJ(), UiStrings.IaP(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Returns key and display caption pairs in the same order BuildProfiles produces them.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> GetPrintProfileOptions()
        {
            return BuildProfiles().Select(item => new KeyValuePair<string, string>(item.Key, item.Caption));
        }

        /// <summary>
        /// Builds a new list on each call. The first three profiles and the last one take their
        /// preview default from the printing settings; every other profile has a fixed default.
        /// Only BlK and Blt default to landscape.
        /// </summary>
        private static System.Collections.Generic.List<PrintProfile> BuildProfiles()
        {
            var list = new System.Collections.Generic.List<PrintProfile> {
                CreateProfile(UiStrings.Ng(), UiStrings.OQ(), false, RalveDor.Models.SettingsService.Printing.PrintProfiles.GetDefaultShowPreviewForProfile(UiStrings.Ng())),
                CreateProfile(UiStrings.BLK(), UiStrings.OQ(), false, RalveDor.Models.SettingsService.Printing.PrintProfiles.GetDefaultShowPreviewForProfile(UiStrings.BLK())),
                CreateProfile(UiStrings.BLk(), UiStrings.Oq(), false, RalveDor.Models.SettingsService.Printing.PrintProfiles.GetDefaultShowPreviewForProfile(UiStrings.BLk()))
            };
            // The two POS or sector profiles are added only when a POS or sector group exists, and
            // they default to no preview.
            if ((HasPosOrSectorGroup())) {
                list.Add(CreateProfile(UiStrings.BLL(), UiStrings.adP(), false, false));
                list.Add(CreateProfile(UiStrings.BLl(), UiStrings.adp(), false, false));
            }
            // The Blu profile is added only when POS is enabled, and it defaults to preview.
            if ((IsPosEnabled())) {
                list.Add(CreateProfile(UiStrings.Blu(), UiStrings.ahT(), false, true));
            }

            list.Add(CreateProfile(UiStrings.BlK(), UiStrings.Oq(), true, true));
            list.Add(CreateProfile(UiStrings.BlU(), UiStrings.OQ(), false, true));
            list.Add(CreateProfile(UiStrings.Blt(), UiStrings.Oq(), true, true));
            list.Add(CreateProfile(UiStrings.BlL(), UiStrings.OQ(), false, true));
            // The barcode label profile, with its own default size, is added only when barcode
            // labels are enabled.
            if ((IsBarcodeLabelsEnabled())) {
                list.Add(CreateProfile(UiStrings.BLE(), UiStrings.BLd(), false, true));
            }

            // The five sector profiles are added only when a sector group exists, each with its
            // own default template size and no preview.
            if ((HasSectorGroup())) {
                list.Add(CreateProfile(UiStrings.BLN(), UiStrings.BkU(), false, false));
                list.Add(CreateProfile(UiStrings.BLm(), UiStrings.BkW(), false, false));
                list.Add(CreateProfile(UiStrings.BLM(), UiStrings.Bkw(), false, false));
                list.Add(CreateProfile(UiStrings.BLJ(), UiStrings.BLe(), false, false));
                list.Add(CreateProfile(UiStrings.BLj(), UiStrings.BLF(), false, false));
            }
            list.Add(CreateProfile(UiStrings.BlJ(), UiStrings.OQ(), false, RalveDor.Models.SettingsService.Printing.PrintProfiles.GetDefaultShowPreviewForProfile(UiStrings.BlJ())));

            return list;
        }

        /// <summary>
        /// The caption is always derived from the key through ProfileDisplayName; landscape
        /// defaults to off and preview to on.
        /// </summary>
        private static PrintProfile CreateProfile(
            string key,
            string defaultSize,
            bool defaultLandscape = false,
            bool defaultPreview = true)
        {
            return new PrintProfile
            {
                Key = key,
                Caption = RalveDor.Models.MelroliaPrintCenterService.ProfileDisplayName(key),
                DefaultSize = defaultSize,
                DefaultLandscape = defaultLandscape,
                DefaultPreview = defaultPreview
            };
        }
    }
}
