/*
 * Builds the WPF settings panels for invoice printing: an appearance card of option toggles, a
 * barcode selector and two return-policy text fields, and a print settings view that places a
 * customer-split card and a restaurant print card above the document layout section. Most controls
 * save as soon as they change. Appearance toggles go through ApplyToAppearance, which loads,
 * changes and saves the stored options. The other controls call service setters, most of them
 * inside SaveWithToast. Segmented controls hand back setter delegates through out parameters, and
 * each card's reset callback uses these to push stored or default values back into the UI. Editing
 * is gated by _canEdit, and the return-policy fields also need a permission check.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemEditor;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Settings
{
    public sealed partial class PrintCenterWpfSurface : UserControl
    {
        /// <summary>خيارات ظهور الفواتير.</summary>
        private UIElement BuildInvoiceOptionsPanel()
        {
            var stack = new StackPanel();
            // Falls back to Defaults when the store returns null, so every toggle below has an
            // initial value; ApplyToAppearance uses the same fallback.
            var appearance = MelroliaInvoicePrintAppearanceStore.Load() ?? MelroliaInvoicePrintAppearanceOptions.Defaults();

            var logoBarHost = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 6) };
            logoBarHost.Children.Add(ControlFactory.CreateSectionHeading(UiStrings.IBi()));
            logoBarHost.Children.Add(ControlFactory.CreateScopeBadge(AppearanceLayout.Company));
            stack.Children.Add(logoBarHost);

            // مفاتيح الظهور (فواتير الزبون) — بشبكة عمودين
            var grid2Col = new ColumnFlowPanel
            {
                MaxColumnCount = 2, TwoColumnMinWidth = 460, Gap = 8, Margin = new Thickness(0, 0, 0, 8)
            };

            // Pairs each toggle with a getter for its option. Only the reset callback reads this
            // list, to set every toggle from a fresh defaults object.
            var toggles =
                new List<KeyValuePair<ToggleButton,
                    Func<MelroliaInvoicePrintAppearanceOptions, bool>>>();
            ToggleButton tglBarcodeRef = null;
            // Stays null until CreateSegmentedControl assigns it through its out parameter further
            // down, so the barcode hook and the reset callback both call it with ?. to cope with
            // null.
            Action<string> setBarcodeSegment = null;
            // Creates a labelled toggle, wires one handler to both its Checked and Unchecked
            // events, records the toggle with its getter and adds the row to the two-column grid;
            // the returned ToggleButton lets a caller keep a reference.
            ToggleButton Toggle(string label, bool value, Action<MelroliaInvoicePrintAppearanceOptions, bool> apply,
                Func<MelroliaInvoicePrintAppearanceOptions, bool> get, Action<bool> hook = null)
            {
                var row = ControlFactory.CreateToggleWithLabel(label, value, out ToggleButton t, _canEdit);
                RoutedEventHandler changed = (s, e) =>
                {
                    // Comparing with true makes a null (indeterminate) IsChecked count as off.
                    bool on = t.IsChecked == true;
                    // Saves first, then runs the optional hook, so a hook sees the option already
                    // stored.
                    ApplyToAppearance(ap => apply(ap, on));
                    hook?.Invoke(on);
                };
                t.Checked += changed;
                // ToggleButton raises Checked and Unchecked as separate events; without this line,
                // turning an option off would never be saved.
                t.Unchecked += changed;
                toggles.Add(new KeyValuePair<ToggleButton, Func<MelroliaInvoicePrintAppearanceOptions, bool>>(t, get));
                grid2Col.Children.Add(row);
                return t;
            }

            // HasSectorGroup only picks which label is shown; the option bound is ShowExpenses in
            // both cases.
            Toggle(HasSectorGroup() ? UiStrings.IBj() : UiStrings.IBJ(),
                appearance.ShowExpenses,
                (ap, v) => ap.ShowExpenses = v, ap => ap.ShowExpenses);
            Toggle(UiStrings.IBK(), appearance.ShowExtra, (ap, v) => ap.ShowExtra = v, ap => ap.ShowExtra);
            Toggle(UiStrings.hSh(), appearance.ShowInvoiceDiscount,
                (ap, v) => ap.ShowInvoiceDiscount = v, ap => ap.ShowInvoiceDiscount);
            Toggle(UiStrings.hSI(), appearance.ShowLineDiscount,
                (ap, v) => ap.ShowLineDiscount = v, ap => ap.ShowLineDiscount);
            Toggle(UiStrings.hSE(), appearance.ShowTax, (ap, v) => ap.ShowTax = v, ap => ap.ShowTax);
            Toggle(UiStrings.hSe(), appearance.ShowNet, (ap, v) => ap.ShowNet = v, ap => ap.ShowNet);
            Toggle(UiStrings.hSF(), appearance.ShowRemaining,
                (ap, v) => ap.ShowRemaining = v, ap => ap.ShowRemaining);
            Toggle(UiStrings.hSf(), appearance.ShowPreviousBalance,
                (ap, v) => ap.ShowPreviousBalance = v, ap => ap.ShowPreviousBalance);
            Toggle(UiStrings.IBk(), appearance.ShowLineNotes,
                (ap, v) => ap.ShowLineNotes = v, ap => ap.ShowLineNotes);
            Toggle(UiStrings.IBL(), appearance.ShowUnit, (ap, v) => ap.ShowUnit = v, ap => ap.ShowUnit);
            Toggle(UiStrings.hrx(),
                appearance.ShowLogo, (ap, v) => ap.ShowLogo = v, ap => ap.ShowLogo);
            // The hook keeps the barcode selector in step with this toggle: switching on moves it
            // to the cjU segment, switching off to BLw.
            tglBarcodeRef = Toggle(UiStrings.hSG(),
                appearance.ShowBarcode,
                (ap, v) => ap.ShowBarcode = v, ap => ap.ShowBarcode,
                on => setBarcodeSegment?.Invoke(on ? UiStrings.cjU() : UiStrings.BLw()));
            Toggle(UiStrings.hSg(), appearance.ShowReturnPolicy,
                (ap, v) => ap.ShowReturnPolicy = v, ap => ap.ShowReturnPolicy);
            Toggle(UiStrings.hSH(), appearance.ShowContactInfo,
                (ap, v) => ap.ShowContactInfo = v, ap => ap.ShowContactInfo);
            stack.Children.Add(grid2Col);

            // Picks the initial segment. ShowBarcode off, or BarcodeMode equal to BLw, gives BLw;
            // BarcodeMode equal to cjU or dxM gives cjU, because dxM has no segment of its own;
            // any other value, null included, gives cJU. Example: ShowBarcode true with
            // BarcodeMode dxM selects cjU.
            string barcodeMode = !appearance.ShowBarcode || IsSameText(appearance.BarcodeMode, UiStrings.BLw())
                ? UiStrings.BLw()
                : (IsSameText(appearance.BarcodeMode, UiStrings.cjU()) || IsSameText(appearance.BarcodeMode, UiStrings.dxM())
                    ? UiStrings.cjU()
                    : UiStrings.cJU());
            // Each pair is a display label and the value stored on selection. Choosing a segment
            // writes BarcodeMode only and leaves ShowBarcode as it is.
            Border barcodeModeCard = ControlFactory.CreateSegmentedControl(
                new[]
                {
                    new KeyValuePair<string, string>(UiStrings.IBl(), UiStrings.cjU()),
                    new KeyValuePair<string, string>(UiStrings.IBM(), UiStrings.cJU()),
                    new KeyValuePair<string, string>(UiStrings.IBm(), UiStrings.BLw())
                },
                barcodeMode,
                v => ApplyToAppearance(a => a.BarcodeMode = v),
                out setBarcodeSegment, _canEdit);
            stack.Children.Add(ControlFactory.CreateSettingRow(UiStrings.IBN(), UiStrings.IBn(), barcodeModeCard,
                AppearanceLayout.Company, true, null));

            // سياسة الاسترجاع (ثنائية اللغة)
            bool rwEdit = _canEdit && PermissionService.For(UiStrings.aiI()).CanEdit;
            stack.Children.Add(ControlFactory.CreateSectionHeading(UiStrings.IBO()));
            FrameworkElement rpArRow = FormKit.MultiField(UiStrings.IBo(), out TextBox tRpAr, 64);
            FrameworkElement rpEnRow = FormKit.MultiField(UiStrings.IBP(), out TextBox tRpEn, 64);
            // The second box holds the foreign-language text (ReturnPolicyText(true)), so it is
            // forced left-to-right whatever the panel's flow direction is.
            tRpEn.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            // Both boxes are capped at 500 characters.
            tRpAr.MaxLength = 500;
            tRpEn.MaxLength = 500;
            tRpAr.IsReadOnly = !rwEdit;
            tRpEn.IsReadOnly = !rwEdit;
            // The boxes start from the stored texts, and SaveReturnPolicy compares against the
            // same ReturnPolicyText calls to tell whether anything changed.
            tRpAr.Text = MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(false);
            tRpEn.Text = MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(true);
            // Saving on LostFocus stores an edit once focus leaves a box. These calls do not pass
            // notifyUnchanged, so leaving an unchanged box shows no toast.
            tRpAr.LostFocus += (s, e) => SaveReturnPolicy(UiStrings.IBp(), tRpAr, false);
            tRpEn.LostFocus += (s, e) => SaveReturnPolicy(UiStrings.IBQ(), tRpEn, true);
            stack.Children.Add(FormKit.FormRow(new FrameworkElement[] { rpArRow, rpEnRow }));
            stack.Children.Add(ControlFactory.CreateStickyActionBar(UiStrings.IBp(), UiStrings.IBQ(),
                () =>
                {
                    // The explicit save button saves both languages and passes notifyUnchanged, so
                    // a box that did not change still gets feedback.
                    SaveReturnPolicy(UiStrings.IBp(), tRpAr, false, true);
                    SaveReturnPolicy(UiStrings.IBQ(), tRpEn, true, true);
                }, null, null, rwEdit));

            // Reset first saves a fresh defaults object to the store, then sets every registered
            // toggle from it and moves the barcode selector to defaults.BarcodeMode, or to BLw
            // when defaults hide the barcode.
            return ControlFactory.CreateResettableCard(UiStrings.hpj(), UiStrings.IBq(), UiStrings.IBR(),
                stack, () =>
                {
                    var defaults = MelroliaInvoicePrintAppearanceOptions.Defaults();
                    MelroliaInvoicePrintAppearanceStore.Save(defaults);
                    foreach (var pair in toggles)
                        pair.Key.IsChecked = pair.Value(defaults);
                    setBarcodeSegment?.Invoke(defaults.ShowBarcode ? defaults.BarcodeMode : UiStrings.BLw());
                }, _canEdit);
        }

        /// <summary>تحميل خيارات الظهور، تعديل خيار، ثم حفظها.</summary>
        private static void ApplyToAppearance(Action<MelroliaInvoicePrintAppearanceOptions> apply)
        {
            // Reloads from the store on every call instead of using the appearance snapshot taken
            // when the panel was built. This way successive toggle changes build on the latest
            // saved state and do not overwrite each other with stale values.
            var ap = MelroliaInvoicePrintAppearanceStore.Load() ?? MelroliaInvoicePrintAppearanceOptions.Defaults();
            apply(ap);
            MelroliaInvoicePrintAppearanceStore.Save(ap);
        }

        /// <summary>حفظ حقل نص سياسة الاسترجاع (ثنائي اللغة).</summary>
        private void SaveReturnPolicy(string key, TextBox box, bool foreignField, bool notifyUnchanged = false)
        {
            // A null Text counts as empty, and surrounding whitespace is removed before comparing
            // and saving.
            string v = (box.Text ?? string.Empty).Trim();
            // An ordinal, case-sensitive match with the stored text means nothing to save.
            // Example: stored "abc" and box "  abc " trim to equal, so the method returns without
            // writing and shows a toast only when notifyUnchanged is set.
            if (string.Equals(v, MelroliaInvoicePrintAppearanceOptions.ReturnPolicyText(foreignField), StringComparison.Ordinal))
            {
                if (notifyUnchanged)
                    _toast.Show(UiStrings.IBr(), true);
                return;
            }
            // Permission is checked again at save time even though the boxes are already read-only
            // without it; when it is denied, a toast is shown and nothing is written.
            if (!PermissionService.For(UiStrings.aiI()).CanEdit)
            {
                _toast.Show(UiStrings.IBS(), false);
                return;
            }
            // The setting key comes from the caller; foreignField only chooses which toast label
            // is used.
            SaveWithToast(
                foreignField ? UiStrings.IBT() : UiStrings.IBs(), () => MelroliaSettingsService.SetValue(key, v));
        }

        /// <summary>إعدادات الطباعة: تقسيم فواتير الزبائن وطباعة المطعم ثم تخطيط المستندات.</summary>
        private UIElement BuildPrintSettingsPanel()
        {
            var stack = new StackPanel { Margin = new Thickness(2, 2, 2, 14) };
            // تبويبات موسعة بجانب بعض عند توفر العرض، وعرض عمود واحد عند الضيق.
            var grid = new ColumnFlowPanel
            {
                MaxColumnCount = 2, TwoColumnMinWidth = 780, Gap = 12
            };
            grid.Children.Add(BuildCustomerSplitPanel());
            grid.Children.Add(BuildRestaurantPrintPanel());
            stack.Children.Add(grid);
            // The layout section is built after the two cards so it sits below them at full width.
            UIElement layout = BuildDocumentLayoutSection();
            // The top margin is applied only when the section is a FrameworkElement, because plain
            // UIElement has no Margin.
            if (layout is FrameworkElement hel) hel.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(layout);
            return ControlFactory.WrapInScrollViewer(stack);
        }

        /// <summary>ترتيب تقسيم فواتير الزبائن + خيارات الفاستفود الأوتوماتيك.</summary>
        private UIElement BuildCustomerSplitPanel()
        {
            var stack = new StackPanel();
            stack.Children.Add(ControlFactory.CreateHintText(UiStrings.IBt()));

            string splitMode = MelroliaPrintCenterService.GetCustomerSplitMode();
            // Splitting counts as enabled whenever the stored mode is anything other than BLw.
            bool splitEnabled = !IsSameText(splitMode, UiStrings.BLw());
            ToggleButton tglSplitMaster = null;
            Action<string> setSplitModeSegment = null;
            Action<string> setGroupingSegment = null;
            ToggleButton tglShowPrices = null;
            ToggleButton tglFastFoodAuto = null;
            // The master toggle stores BLx when turned on and BLw when turned off. It then reads
            // the mode back from the service and pushes it into the selector, so the selector
            // shows what was actually stored. setSplitModeSegment is assigned only later, hence
            // the ?. call.
            stack.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.IBU(), UiStrings.IBu(), splitEnabled,
                on =>
                {
                    string m = on ? UiStrings.BLx() : UiStrings.BLw();
                    SaveWithToast(UiStrings.IBU(), () => MelroliaPrintCenterService.SaveCustomerSplitMode(m));
                    setSplitModeSegment?.Invoke(MelroliaPrintCenterService.GetCustomerSplitMode());
                }, out tglSplitMaster, AppearanceLayout.Company, _canEdit, true,
                UiStrings.IBV()));

            // Choosing a segment saves the mode directly through the service; the master toggle is
            // set from the stored mode only when the card is reset.
            Border splitModeCard = ControlFactory.CreateSegmentedControl(
                new[]
                {
                    new KeyValuePair<string, string>(UiStrings.IBv(), UiStrings.BLX()),
                    new KeyValuePair<string, string>(UiStrings.IBW(), UiStrings.BLx()),
                    new KeyValuePair<string, string>(UiStrings.IBw(), UiStrings.BLw())
                },
                splitMode,
                v => SaveWithToast(UiStrings.IBX(), () => MelroliaPrintCenterService.SaveCustomerSplitMode(v)),
                out setSplitModeSegment, _canEdit);
            stack.Children.Add(ControlFactory.CreateSettingRow(UiStrings.IBX(), UiStrings.IBx(), splitModeCard,
                AppearanceLayout.Company, true, null));

            // The grouping selector starts from the stored grouping and saves every selection; its
            // out setter is used only by reset.
            Border groupingCard = ControlFactory.CreateSegmentedControl(
                new[]
                {
                    new KeyValuePair<string, string>(UiStrings.IBY(), UiStrings.BLZ()),
                    new KeyValuePair<string, string>(UiStrings.IBy(), UiStrings.BLz())
                },
                MelroliaPrintCenterService.GetCustomerSplitGrouping(),
                v => SaveWithToast(UiStrings.IBZ(), () => MelroliaPrintCenterService.SaveCustomerSplitGrouping(v)),
                out setGroupingSegment, _canEdit);
            stack.Children.Add(ControlFactory.CreateSettingRow(UiStrings.IBZ(), UiStrings.IBz(), groupingCard,
                AppearanceLayout.Company, true, null));

            stack.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.IbA(), UiStrings.Iba(),
                MelroliaPrintCenterService.GetCustomerSplitShowPrices(),
                on => SaveWithToast(UiStrings.IbA(), () => MelroliaPrintCenterService.SaveCustomerSplitShowPrices(on)),
                out tglShowPrices, AppearanceLayout.Company, _canEdit, true, null));

            stack.Children.Add(ControlFactory.CreateSettingRowWithToggle(
                UiStrings.IbB(), UiStrings.Ibb(),
                MelroliaPrintCenterService.GetFastFoodAutoOrderNoInNormalMode(),
                on => SaveWithToast(UiStrings.IbB(), () => MelroliaPrintCenterService.SaveFastFoodAutoOrderNoInNormalMode(on)),
                out tglFastFoodAuto, AppearanceLayout.Company, _canEdit, false, null));

            var pbRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 2) };
            var btnPreview = FormKit.ActionButton(UiStrings.IbC(),
                FormKit.PrimaryBrush(), Brushes.White, 215);
            btnPreview.Height = 34;
            btnPreview.Margin = new Thickness(0, 0, 8, 4);
            btnPreview.Click += (s, e) =>
            {
                // The preview receives a one-column table with a single Id row of -1, together
                // with the key "CustomerSplitPreview".
                var scope = new System.Data.DataTable();
                scope.Columns.Add("Id", typeof(int));
                scope.Rows.Add(-1);
                MelroliaLabelPrintPreview.PreviewCustomerInvoice("CustomerSplitPreview", scope);
            };
            pbRow.Children.Add(btnPreview);
            var btnTakeAway = FormKit.SecondaryButton(UiStrings.Ibc(), 180);
            btnTakeAway.Height = 34;
            btnTakeAway.Margin = new Thickness(0, 0, 8, 4);
            // The take-away and delivery buttons differ only in the sale mode they pass; both pass
            // false as the first argument, while the restaurant ticket button passes true.
            btnTakeAway.Click += (s, e) => PrintInvoicePreview(false, InvoiceSaleMode.TakeAway, null);
            pbRow.Children.Add(btnTakeAway);
            var btnDelivery = FormKit.SecondaryButton(UiStrings.IbD(), 170);
            btnDelivery.Height = 34;
            btnDelivery.Margin = new Thickness(0, 0, 0, 4);
            btnDelivery.Click += (s, e) => PrintInvoicePreview(false, InvoiceSaleMode.Delivery, null);
            pbRow.Children.Add(btnDelivery);
            stack.Children.Add(pbRow);

            // This reset callback writes nothing itself. It reloads every control from the service
            // getters, including the master toggle, which is derived from the mode in the same way
            // as at build time.
            return ControlFactory.CreateResettableCard(UiStrings.IBV(), UiStrings.Ibd(), UiStrings.IbE(),
                stack, () =>
                {
                    string mode = MelroliaPrintCenterService.GetCustomerSplitMode();
                    tglSplitMaster.IsChecked = !IsSameText(mode, UiStrings.BLw());
                    setSplitModeSegment?.Invoke(mode);
                    setGroupingSegment?.Invoke(MelroliaPrintCenterService.GetCustomerSplitGrouping());
                    tglShowPrices.IsChecked = MelroliaPrintCenterService.GetCustomerSplitShowPrices();
                    tglFastFoodAuto.IsChecked = MelroliaPrintCenterService.GetFastFoodAutoOrderNoInNormalMode();
                }, _canEdit);
        }

        /// <summary>خيارات طباعة الطلبات الداخلية (المحاسبية والمطبخية).</summary>
        private UIElement BuildRestaurantPrintPanel()
        {
            var stack = new StackPanel();
            // _cboRestaurantTemplate is a field, assigned through the out parameter, so other
            // members of the class can reach the combo.
            stack.Children.Add(FormKit.ComboField(UiStrings.Ibe(), out _cboRestaurantTemplate));
            _cboRestaurantTemplate.MinWidth = 200;
            // Empty paths mean the items are ComboBoxItem objects, and their values are read and
            // selected through the ControlFactory helpers, not through SelectedValue.
            _cboRestaurantTemplate.DisplayMemberPath = string.Empty;
            _cboRestaurantTemplate.SelectedValuePath = string.Empty;
            foreach (MelroliaPrintTemplateOption option in MelroliaPrintTemplateCatalog.RestaurantInvoiceTemplates)
            {
                _cboRestaurantTemplate.Items.Add(ControlFactory.CreateComboBoxItem(option.Text, option.Value));
            }
            // One extra entry, with value BLp, is appended after the catalog templates.
            _cboRestaurantTemplate.Items.Add(ControlFactory.CreateComboBoxItem(UiStrings.IAs(), UiStrings.BLp()));
            ControlFactory.SelectComboBoxValue(_cboRestaurantTemplate,
                MelroliaPrintCenterService.GetRawRestaurantTemplateChoice());
            _cboRestaurantTemplate.IsEnabled = _canEdit;
            // The handler is attached after the initial selection, so loading the stored value
            // does not trigger a save.
            _cboRestaurantTemplate.SelectionChanged += (s, e) =>
            {
                string c = ControlFactory.GetComboBoxValue(_cboRestaurantTemplate);
                // Skips a null value and a value equal to the stored choice. This stops reset from
                // saving again when it selects the value that is already stored.
                if (c == null || IsSameText(c, MelroliaPrintCenterService.GetRawRestaurantTemplateChoice())) return;
                SaveWithToast(UiStrings.Ibe(), () => SetRestaurantTemplate(c));
            };

            Action<string> setNormalBehaviorSeg = null;
            Border behaviorCard = ControlFactory.CreateSegmentedControl(
                new[]
                {
                    new KeyValuePair<string, string>(UiStrings.IbF(), UiStrings.BLr()),
                    new KeyValuePair<string, string>(UiStrings.Ibf(), UiStrings.BLS())
                },
                MelroliaPrintCenterService.GetRestaurantNormalModeBehavior(),
                v => SaveWithToast(UiStrings.IbG(), () => MelroliaPrintCenterService.SaveRestaurantNormalModeBehavior(v)),
                out setNormalBehaviorSeg, _canEdit);
            stack.Children.Add(ControlFactory.CreateSettingRow(UiStrings.IbG(), UiStrings.Ibg(), behaviorCard,
                AppearanceLayout.Company, true, null));

            // The auto-copy combo has four fixed values and uses the same pattern as the template
            // combo: select the stored mode, attach the handler afterwards, skip unchanged values.
            stack.Children.Add(FormKit.ComboField(UiStrings.IbH(), out ComboBox cboAutoCopy));
            cboAutoCopy.MinWidth = 200;
            cboAutoCopy.DisplayMemberPath = string.Empty;
            cboAutoCopy.SelectedValuePath = string.Empty;
            cboAutoCopy.Items.Add(ControlFactory.CreateComboBoxItem(UiStrings.Ibh(), UiStrings.BLt()));
            cboAutoCopy.Items.Add(ControlFactory.CreateComboBoxItem(UiStrings.IbI(), UiStrings.BLU()));
            cboAutoCopy.Items.Add(ControlFactory.CreateComboBoxItem(UiStrings.Ibi(), UiStrings.BLu()));
            cboAutoCopy.Items.Add(ControlFactory.CreateComboBoxItem(UiStrings.IbJ(), UiStrings.BLV()));
            ControlFactory.SelectComboBoxValue(cboAutoCopy, MelroliaPrintCenterService.GetRestaurantAutoCopyMode());
            cboAutoCopy.IsEnabled = _canEdit;
            cboAutoCopy.SelectionChanged += (s, e) =>
            {
                string tp = ControlFactory.GetComboBoxValue(cboAutoCopy);
                if (tp == null || IsSameText(tp, MelroliaPrintCenterService.GetRestaurantAutoCopyMode())) return;
                SaveWithToast(UiStrings.IbH(), () => MelroliaPrintCenterService.SaveRestaurantAutoCopyMode(tp));
            };

            stack.Children.Add(ControlFactory.CreateSectionHeading(UiStrings.Ibj()));
            // The kitchen config looked up with BLJ supplies the printer name used to fill the
            // list and to set the initial status pill.
            var kitchenConfig = BuildPrintConfig(UiStrings.BLJ());
            stack.Children.Add(FormKit.ComboField(UiStrings.IbK(), out _cboMainKitchenPrinter));
            _cboMainKitchenPrinter.MinWidth = 210;
            _cboMainKitchenPrinter.IsEnabled = _canEdit;
            PopulatePrinterList(_cboMainKitchenPrinter, kitchenConfig.PrinterName);
            _mainKitchenConnLabel = new TextBlock { FontSize = 10.8, FontWeight = FontWeights.SemiBold };
            _mainKitchenConnPill = new Border
            {
                CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Left,
                Child = _mainKitchenConnLabel
            };
            ApplyPrinterStatus(_mainKitchenConnPill, _mainKitchenConnLabel, kitchenConfig.PrinterName);
            stack.Children.Add(_mainKitchenConnPill);
            _cboMainKitchenPrinter.SelectionChanged += (s, e) =>
            {
                // The name is null when nothing is selected or the item's content is not a string.
                // There is no unchanged-value check, so every selection change writes into the
                // active profile and refreshes the status pill.
                string nm = (_cboMainKitchenPrinter.SelectedItem as ComboBoxItem)?.Content as string;
                MutateActiveProfile(UiStrings.BLJ(), config => config.PrinterName = nm, true);
                ApplyPrinterStatus(_mainKitchenConnPill, _mainKitchenConnLabel, nm);
            };

            // Reads the send mode from setting Ibk, with RP as the default, and trims it. Any
            // value other than exactly RP, Ro or BBt (an ordinal string comparison) becomes RP, so
            // the selector always starts on one of its three segments.
            string sendMode = (MelroliaSettingsService.GetString(
                UiStrings.Ibk(), UiStrings.RP()) ?? UiStrings.RP()).Trim();
            if (sendMode != UiStrings.RP() && sendMode != UiStrings.Ro() &&
                sendMode != UiStrings.BBt()) sendMode = UiStrings.RP();
            Action<string> setSendModeSeg = null;
            Border sendModeCard = ControlFactory.CreateSegmentedControl(
                new[]
                {
                    new KeyValuePair<string, string>(UiStrings.IbL(), UiStrings.RP()),
                    new KeyValuePair<string, string>(UiStrings.Ibl(), UiStrings.Ro()),
                    new KeyValuePair<string, string>(UiStrings.IbM(), UiStrings.BBt())
                },
                sendMode,
                v => SaveWithToast(UiStrings.Ibm(), () => MelroliaSettingsService.SetValue(
                    UiStrings.Ibk(), v)),
                out setSendModeSeg, _canEdit);
            stack.Children.Add(ControlFactory.CreateSettingRow(UiStrings.Ibm(), UiStrings.IbN(), sendModeCard,
                AppearanceLayout.Company, true, null));

            ToggleButton tglStationRouting;
            // The station-routing flag is read with GetBool, defaulting to false, and stored as
            // the string hqW when on or hqX when off.
            stack.Children.Add(ControlFactory.CreateSettingRowWithToggle(UiStrings.Ibn(), UiStrings.IbO(),
                MelroliaSettingsService.GetBool(UiStrings.hFp(),
                    false),
                on => SaveWithToast(UiStrings.Ibn(), () => MelroliaSettingsService.SetValue(
                    UiStrings.hFp(),
                    on ? UiStrings.hqW() : UiStrings.hqX())),
                out tglStationRouting, AppearanceLayout.Company, _canEdit, false, null));

            var pbRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 2) };
            var btnTickets = FormKit.SecondaryButton(UiStrings.Ibo(), 190);
            btnTickets.Height = 34;
            btnTickets.Margin = new Thickness(0, 0, 8, 4);
            btnTickets.Click += (s, e) => PrintInvoicePreview(true, InvoiceSaleMode.Hall, null);
            pbRow.Children.Add(btnTickets);
            var btnOrderTest = FormKit.ActionButton(UiStrings.IbP(),
                FormKit.PrimaryBrush(), Brushes.White, 200);
            btnOrderTest.Height = 34;
            btnOrderTest.Margin = new Thickness(0, 0, 0, 4);
            // The test page uses the same BLJ key as the kitchen printer config above.
            btnOrderTest.Click += (s, e) => PrintTestPage(UiStrings.BLJ());
            pbRow.Children.Add(btnOrderTest);
            stack.Children.Add(pbRow);

            // Reset reloads every control from stored settings. The combo guards prevent re-saving
            // values that already match. The send-mode setting is trimmed on reload but not
            // limited to the three known values as it was at build time.
            return ControlFactory.CreateResettableCard(UiStrings.aqc(),
                UiStrings.Ibp(), UiStrings.IbQ(), stack, () =>
                {
                    ControlFactory.SelectComboBoxValue(_cboRestaurantTemplate,
                        MelroliaPrintCenterService.GetRawRestaurantTemplateChoice());
                    setNormalBehaviorSeg?.Invoke(MelroliaPrintCenterService.GetRestaurantNormalModeBehavior());
                    ControlFactory.SelectComboBoxValue(cboAutoCopy, MelroliaPrintCenterService.GetRestaurantAutoCopyMode());
                    setSendModeSeg?.Invoke((MelroliaSettingsService.GetString(
                        UiStrings.Ibk(), UiStrings.RP()) ?? UiStrings.RP()).Trim());
                    tglStationRouting.IsChecked = MelroliaSettingsService.GetBool(UiStrings.hFp(), false);
                }, _canEdit);
        }
    }
}
