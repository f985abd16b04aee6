/*
 * Wires the print-center settings surface to its stored settings. DelegateCache supplies getters,
 * setters, fixed labels and reset bodies that are passed around as delegates.
 * InvoiceAppearanceBinder, CustomerSplitBinder and RestaurantTabBinder each hold references to the
 * controls of one panel. When a control event reaches a binder, it fills a small holder object
 * with the chosen value and passes that holder's method to the owner's SaveWithToast,
 * MutateProfile or RunWithoutEvents, so writing and toast reporting stay in the owner. Several
 * handlers return early while the owner's _loading flag is set. Reset methods save fixed values
 * first and then refresh their controls through RunWithoutEvents.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalveDor.AppForms.Invoice;
using RalveDor.AppClasses.Restaurant;
using RalveDor.Classes;
using RalveDor.Models;
using PrintConfig = RalveDor.Models.SettingsService.Printing.PrintConfig;
using UiStrings = global::Localization2.UiStrings;
using MessageTexts = global::Messages.MessageTexts;

namespace RalveDor.AppForms.Settings
{
    public sealed partial class PrintCenterWpfSurface : UserControl
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Reads the profile key stored on the BLG document binding. A null, empty or
            /// whitespace key is replaced by UiStrings.Blu, the same value ApplyTemplateAndProfile
            /// writes, so a reset binding and a blank one report the same key.
            /// </summary>
            internal string GetProfileKey()
            {
                string profileKey = PrintCenterWpfSurface.LoadBinding(UiStrings.BLG()).ProfileKey;
                if (!string.IsNullOrWhiteSpace(profileKey))
                {
                    return profileKey;
                }
                return UiStrings.Blu();
            }

            /// <summary>
            /// Reads the BMQ binding's template code with no fallback, unlike GetProfileKey. A
            /// blank or null stored value reaches the caller unchanged.
            /// </summary>
            internal string GetTemplateCode()
            {
                return PrintCenterWpfSurface.LoadBinding(UiStrings.BMQ()).TemplateCode;
            }

            /// <summary>
            /// Writes under the same BMQ key that GetTemplateCode reads, so the two form a matching
            /// read/write pair for one setting.
            /// </summary>
            internal void SetTemplateCode(string templateCode)
            {
                RalveDor.Models.MelroliaPrintCenterService.SetTemplateCode(UiStrings.BMQ(), templateCode);
            }

            /// <summary>
            /// This getter and the label getters below take no input and return one fixed UiStrings
            /// entry each. A label changes only through its string resource, not through this code.
            /// </summary>
            internal string GetTemplateLabel()
            {
                return UiStrings.BlK();
            }

            internal string GetDocumentTitle()
            {
                return UiStrings.Oq();
            }

            internal string GetReceiptHeader()
            {
                return UiStrings.Blt();
            }

            internal string GetReceiptFooter()
            {
                return UiStrings.OQ();
            }

            internal string GetCustomerLabel()
            {
                return UiStrings.BlL();
            }

            internal string GetTotalLabel()
            {
                return UiStrings.BLd();
            }

            internal string GetSubtotalLabel()
            {
                return UiStrings.BLE();
            }

            /// <summary>
            /// object.Equals is used rather than reference ==, so a Tag holding an equal string
            /// still matches, and a null Tag is compared without throwing.
            /// </summary>
            internal bool IsTagMatching(FrameworkElement element)
            {
                return object.Equals(element.Tag, UiStrings.IaA());
            }

            /// <summary>
            /// Projects a profile into a pair whose key is the profile's Key and whose value is its
            /// Caption.
            /// </summary>
            internal KeyValuePair<string, string> ToKeyValuePair(PrintProfile profile)
            {
                return new KeyValuePair<string, string>(profile.Key, profile.Caption);
            }

            /// <summary>
            /// The Get/Set pairs for Copies and the four margins expose each PrintConfig field as
            /// its own delegate pair. Code that takes a getter and a setter can then handle any of
            /// these fields the same way without knowing which field it is.
            /// </summary>
            internal void SetCopies(PrintConfig config, int value)
            {
                config.Copies = value;
            }

            internal int GetCopies(PrintConfig config)
            {
                return config.Copies;
            }

            internal void SetMarginRightMm(PrintConfig config, int value)
            {
                config.MarginRightMm = value;
            }

            internal int GetMarginRightMm(PrintConfig config)
            {
                return config.MarginRightMm;
            }

            internal void SetMarginLeftMm(PrintConfig config, int value)
            {
                config.MarginLeftMm = value;
            }

            internal int GetMarginLeftMm(PrintConfig config)
            {
                return config.MarginLeftMm;
            }

            internal void SetMarginTopMm(PrintConfig config, int value)
            {
                config.MarginTopMm = value;
            }

            internal int GetMarginTopMm(PrintConfig config)
            {
                return config.MarginTopMm;
            }

            internal void SetMarginBottomMm(PrintConfig config, int value)
            {
                config.MarginBottomMm = value;
            }

            internal int GetMarginBottomMm(PrintConfig config)
            {
                return config.MarginBottomMm;
            }

            /// <summary>
            /// PrinterSettings.InstalledPrinters is a non-generic collection, so each name is
            /// copied into a typed list and returned as an array in enumeration order. With no
            /// printers installed the result is an empty array, not null.
            /// </summary>
            internal string[] GetInstalledPrinters()
            {
                List<string> printers = new List<string>();
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    printers.Add(printerName);
                }
                return printers.ToArray();
            }

            /// <summary>
            /// Order matters for the caller: adC is first stored as the POS general template code,
            /// then saved as the POS receipt template, then the item editor's primary flag is
            /// cleared, and last ResetInvPrintChecked runs through RunWithBaseline.
            /// </summary>
            internal void SaveReceiptTemplates()
            {
                RalveDor.Models.MelroliaPrintCenterService.SetPosGeneralTemplateCode(UiStrings.adC());
                RalveDor.Models.InvoiceTemplateSettingsService.SavePosReceipt(UiStrings.adC());
                global::ItemEditor.SettingsStore.SetPrimaryFlagEnabled(false);
                // The Action is created on first use and kept in ApplySettingsAction, so later
                // calls reuse the same delegate instance. RunWithBaseline hands it an AppSettings2
                // on which it clears InvPrintChecked.
                RalveDor.Classes.InvoiceUserPreferenceService.RunWithBaseline(ApplySettingsAction ?? (ApplySettingsAction = new Action<global::App.AppSettings2>(ProfileCallbacks.ResetInvPrintChecked)));
            }

            internal void ResetInvPrintChecked(global::App.AppSettings2 settings)
            {
                settings.InvPrintChecked = false;
            }

            /// <summary>
            /// Among the Show* setters in this class, this is the only one that also sets
            /// ExpensesExplicitlyConfigured. That marks the expenses choice as set whichever way it
            /// went; the other setters touch only their own flag.
            /// </summary>
            internal void SetShowExpenses(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowExpenses = value;
                options.ExpensesExplicitlyConfigured = true;
            }

            internal bool GetShowExpenses(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowExpenses;
            }

            /// <summary>
            /// This pair and the Show* pairs that follow match the setter and getter parameter
            /// shapes of InvoiceAppearanceBinder.AddToggle. They only read or write one field of
            /// the options object they are given.
            /// </summary>
            internal void SetShowExtra(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowExtra = value;
            }

            internal bool GetShowExtra(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowExtra;
            }

            internal void SetShowInvoiceDiscount(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowInvoiceDiscount = value;
            }

            internal bool GetShowInvoiceDiscount(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowInvoiceDiscount;
            }

            internal void SetShowLineDiscount(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowLineDiscount = value;
            }

            internal bool GetShowLineDiscount(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowLineDiscount;
            }

            internal void SetShowTax(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowTax = value;
            }

            internal bool GetShowTax(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowTax;
            }

            internal void SetShowNet(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowNet = value;
            }

            internal bool GetShowNet(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowNet;
            }

            internal void SetShowRemaining(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowRemaining = value;
            }

            internal bool GetShowRemaining(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowRemaining;
            }

            internal void SetShowPreviousBalance(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowPreviousBalance = value;
            }

            internal bool GetShowPreviousBalance(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowPreviousBalance;
            }

            internal void SetShowLineNotes(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowLineNotes = value;
            }

            internal bool GetShowLineNotes(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowLineNotes;
            }

            internal void SetShowUnit(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowUnit = value;
            }

            internal bool GetShowUnit(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowUnit;
            }

            internal void SetShowLogo(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowLogo = value;
            }

            internal bool GetShowLogo(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowLogo;
            }

            /// <summary>
            /// A fresh LogoFlagSetter carries the flag into a per-binding callback, which is passed
            /// to SaveWithToast for the BLg key. ShowLogo is therefore written on the document
            /// binding, not on the invoice appearance options.
            /// </summary>
            internal void ApplyLogoToDocuments(bool showLogo)
            {
                LogoFlagSetter setter = new LogoFlagSetter();
                setter.IsLogoShown = showLogo;
                PrintCenterWpfSurface.SaveWithToast(UiStrings.BLg(), new Action<DaqiqDocumentPrintBinding>(setter.ApplyLogo));
            }

            /// <summary>
            /// Turning the barcode on while BarcodeMode equals UiStrings.BLw switches the mode to
            /// UiStrings.cjU, so an enabled barcode is not left in the BLw mode. Example:
            /// ShowBarcode false with mode BLw, then value true, gives ShowBarcode true and mode
            /// cjU. Turning it off, or enabling it with any other mode, leaves BarcodeMode as it
            /// was.
            /// </summary>
            internal void SetShowBarcode(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowBarcode = value;
                if (!value || !PrintCenterWpfSurface.IsSameText(options.BarcodeMode, UiStrings.BLw()))
                {
                    return;
                }
                options.BarcodeMode = UiStrings.cjU();
            }

            internal bool GetShowBarcode(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowBarcode;
            }

            internal void SetShowReturnPolicy(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowReturnPolicy = value;
            }

            internal bool GetShowReturnPolicy(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowReturnPolicy;
            }

            internal void SetShowContactInfo(DaqiqInvoicePrintAppearanceOptions options, bool value)
            {
                options.ShowContactInfo = value;
            }

            internal bool GetShowContactInfo(DaqiqInvoicePrintAppearanceOptions options)
            {
                return options.ShowContactInfo;
            }

            /// <summary>
            /// Any exception from the sample split preview is caught and passed to
            /// DaqiqUiGuard.Report with the Printing category and Error severity, so it does not
            /// propagate out of the click handler.
            /// </summary>
            internal void PreviewSampleSplit(object sender, RoutedEventArgs e)
            {
                try
                {
                    DaqiqCategoryReceiptSplitter.PreviewSampleSplitStub(null);
                }
                catch (Exception ex)
                {
                    DaqiqUiGuard.Report(ex, MessageTexts.aAl(), UiStrings.IAJ(), MessageTexts.aAM(), DaqiqErrorCategory.Printing, DaqiqErrorSeverity.Error);
                }
            }

            /// <summary>
            /// Writes the fixed customer-split values that CustomerSplitBinder.RefreshSplitControls
            /// then shows: mode BLw, grouping BLZ, prices shown, fast-food automatic order number
            /// in normal mode off. Changing one of the two methods without the other leaves the
            /// screen out of step with the stored values.
            /// </summary>
            internal void SaveCustomerSplitSettings()
            {
                DaqiqPrintCenterService.SaveCustomerSplitMode(UiStrings.BLw());
                DaqiqPrintCenterService.SaveCustomerSplitGrouping(UiStrings.BLZ());
                DaqiqPrintCenterService.SaveCustomerSplitShowPrices(true);
                DaqiqPrintCenterService.SaveFastFoodAutoOrderNoInNormalMode(false);
            }

            /// <summary>
            /// Passes true and no printer name, whereas TestKitchenPrint passes false and the
            /// selected kitchen printer. Failures are reported like the split preview, but with
            /// their own message texts.
            /// </summary>
            internal void PreviewKitchenTicket(object sender, RoutedEventArgs e)
            {
                try
                {
                    DaqiqKitchenTicketPrinter.PreviewOrTestKitchenTicket(true, null, null);
                }
                catch (Exception ex)
                {
                    DaqiqUiGuard.Report(ex, MessageTexts.aAm(), UiStrings.IAJ(), MessageTexts.aAN(), DaqiqErrorCategory.Printing, DaqiqErrorSeverity.Error);
                }
            }

            /// <summary>
            /// Each value written here has a matching control value in
            /// RestaurantTabBinder.RefreshRestaurantControls. Both DaqiqSettingsService keys get
            /// UiStrings.RP; for the hFp key that is the same value StationRoutingSaver writes when
            /// routing is switched off.
            /// </summary>
            internal void SaveRestaurantSettings()
            {
                DaqiqPrintCenterService.SetDefaultRestaurantTemplateCode(UiStrings.BkU());
                DaqiqPrintCenterService.SaveRestaurantNormalModeBehavior(UiStrings.BLr());
                DaqiqPrintCenterService.SaveRestaurantAutoCopyMode(UiStrings.BLt());
                RalveDor.Models.DaqiqSettingsService.Set(UiStrings.Ibk(), UiStrings.RP(), global::App.AppSettings2.Default.CurrentUserID, MessageTexts.aAn());
                RalveDor.Models.DaqiqSettingsService.Set(UiStrings.hFp(), UiStrings.RP(), global::App.AppSettings2.Default.CurrentUserID, MessageTexts.aAO());
            }

            /// <summary>
            /// Sets only ShowLogo and leaves every other appearance option as it was.
            /// </summary>
            internal void EnableLogo(DaqiqInvoicePrintAppearanceOptions options)
            {
                options.ShowLogo = true;
            }

            /// <summary>
            /// The callback is cached in ApplyTemplateAndProfileAction on first use and is applied
            /// to the BLG binding, the one GetProfileKey reads.
            /// </summary>
            internal void ApplyDocumentBindings()
            {
                PrintCenterWpfSurface.SaveWithToast(UiStrings.BLG(), ApplyTemplateAndProfileAction ?? (ApplyTemplateAndProfileAction = new Action<DaqiqDocumentPrintBinding>(ProfileCallbacks.ApplyTemplateAndProfile)));
            }

            /// <summary>
            /// Writes the pair that GetProfileKey and the BLG binding read back. Changing either
            /// value here changes what a reset binding resolves to.
            /// </summary>
            internal void ApplyTemplateAndProfile(DaqiqDocumentPrintBinding binding)
            {
                // Both fields are assigned on the binding object that SaveWithToast hands to this
                // callback.
                binding.TemplateCode = UiStrings.ahT();
                binding.ProfileKey = UiStrings.Blu();
            }

            /// <summary>
            /// Returns false for null, empty or whitespace-only text, and true otherwise.
            /// </summary>
            internal bool IsNotBlank(string text)
            {
                bool isBlank = string.IsNullOrWhiteSpace(text);
                return !isBlank;
            }

            /// <summary>
            /// The text must not be null, since string.Trim on a null reference throws
            /// NullReferenceException.
            /// </summary>
            internal string TrimText(string text)
            {
                return text.Trim();
            }
        }

        /// <summary>
        /// Holds the invoice appearance panel's controls: the two-column host that receives toggle
        /// rows, the list pairing each toggle with its getter, the barcode segment callback and
        /// toggle, and two return-policy text boxes. The owner's _loading flag decides whether
        /// toggle and barcode events are saved.
        /// </summary>
        private sealed class InvoiceAppearanceBinder
        {
            public PrintCenterWpfSurface Owner;

            public global::ItemEditor.ColumnFlowPanel grid2Col;

            /// <summary>
            /// Filled by AddToggle in creation order. RefreshToggles later reads each getter
            /// against freshly loaded options to set the matching toggle.
            /// </summary>
            public List<KeyValuePair<ToggleButton, Func<DaqiqInvoicePrintAppearanceOptions, bool>>> toggles;

            /// <summary>
            /// Selects a barcode segment by value. It is optional, and each use here checks it for
            /// null first.
            /// </summary>
            public Action<string> setBarcodeSegment;

            /// <summary>
            /// May be null; OnBarcodeModeChanged skips the toggle sync when it is.
            /// </summary>
            public ToggleButton tglBarcodeRef;

            public TextBox ArabicTextBox;

            public TextBox foreign;

            /// <summary>
            /// Each call builds one ToggleBinding carrying this row's caption, setter and optional
            /// extra action. It creates the row through ControlFactory with the owner's _canEdit
            /// flag, adds the row to grid2Col and records the toggle with its getter for later
            /// refreshes.
            /// </summary>
            internal ToggleButton AddToggle(string caption, bool isChecked, Action<DaqiqInvoicePrintAppearanceOptions, bool> setter, Func<DaqiqInvoicePrintAppearanceOptions, bool> getter, Action<bool> extraAction = null)
            {
                ToggleBinding binding = new ToggleBinding();
                binding.Owner = this;
                binding.caption = caption;
                binding.setter = setter;
                binding.extraAction = extraAction;
                ToggleButton toggle;
                // The out parameter receives the toggle inside the new row. Its changes go to
                // binding.OnToggled rather than straight to the setter, so the _loading check and
                // the toast happen first.
                Border tglBefore = global::ItemEditor.ControlFactory.CreateSettingRowWithToggle(binding.caption, null, isChecked, new Action<bool>(binding.OnToggled), out toggle, default(RalveDor.Models.AppearanceLayout?), Owner._canEdit, true, null);
                grid2Col.Children.Add(tglBefore);
                toggles.Add(new KeyValuePair<ToggleButton, Func<DaqiqInvoicePrintAppearanceOptions, bool>>(toggle, getter));
                return toggle;
            }

            /// <summary>
            /// Example: withPrice true selects the cjU segment and false selects BLw. Nothing
            /// happens when no segment callback is set.
            /// </summary>
            internal void ApplyBarcodeSegment(bool withPrice)
            {
                if (setBarcodeSegment != null)
                {
                    setBarcodeSegment(withPrice ? UiStrings.cjU() : UiStrings.BLw());
                }
            }

            /// <summary>
            /// The handler stores the mode before the _loading check, but while loading nothing is
            /// saved or synced. Otherwise the mode is saved through SaveWithToast, and if a barcode
            /// toggle exists its checked state is brought in line inside RunWithoutEvents.
            /// </summary>
            internal void OnBarcodeModeChanged(string mode)
            {
                BarcodeToggleHandler handler = new BarcodeToggleHandler();
                handler.Owner = this;
                handler.selectedMode = mode;
                if (Owner._loading)
                {
                    return;
                }
                // ApplyMode writes both BarcodeMode and ShowBarcode, so choosing BLw hides the
                // barcode and any other mode shows it.
                Owner.SaveWithToast(MessageTexts.aAo(), new Action(handler.ApplyMode));
                if (tglBarcodeRef != null)
                {
                    Owner.RunWithoutEvents(new Action(handler.UpdateToggleState));
                }
            }

            /// <summary>
            /// The Arabic box is saved with false as its third argument and the foreign box with
            /// true. These two handlers differ only in the key, the box and that flag.
            /// </summary>
            internal void ApplyArabicTextEdit(object sender, RoutedEventArgs e)
            {
                Owner.SaveReturnPolicy(UiStrings.cJT(), ArabicTextBox, false, false);
            }

            internal void ApplyForeignTextEdit(object sender, RoutedEventArgs e)
            {
                Owner.SaveReturnPolicy(UiStrings.cJt(), foreign, true, false);
            }

            /// <summary>
            /// Saves both boxes in turn. The first call passes true as its fourth argument, where
            /// the single-box handlers pass false.
            /// </summary>
            internal void ApplyTextEdits()
            {
                Owner.SaveReturnPolicy(UiStrings.cJT(), ArabicTextBox, false, true);
                Owner.SaveReturnPolicy(UiStrings.cJt(), foreign, true, false);
            }

            /// <summary>
            /// First saves a copy of the defaults through SaveWithToast. It then loads the stored
            /// options, using the defaults when Load returns null, and refreshes every recorded
            /// toggle and the barcode segment from that result.
            /// </summary>
            internal void ResetAppearanceToDefaults()
            {
                DefaultAppearanceLoader loader = new DefaultAppearanceLoader();
                loader.Owner = this;
                loader.DefaultOptions = DaqiqInvoicePrintAppearanceOptions.Defaults();
                Owner.SaveWithToast(MessageTexts.aAP(), new Action(loader.ApplyDefaults));
                // This is read after the save request, so the refresh shows what the store holds
                // at that point; the in-memory defaults are used only when nothing is stored.
                loader.now = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore.Load() ?? loader.DefaultOptions;
                Owner.RunWithoutEvents(new Action(loader.RefreshToggles));
            }
        }

        /// <summary>
        /// One instance exists per toggle row and is kept alive by the OnToggled delegate that the
        /// row holds. Its caption doubles as the toast text for that row's saves.
        /// </summary>
        private sealed class ToggleBinding
        {
            public string caption;

            public Action<DaqiqInvoicePrintAppearanceOptions, bool> setter;

            public Action<bool> extraAction;

            public InvoiceAppearanceBinder Owner;

            /// <summary>
            /// A new ToggleApplier is made for each change, so that change's on/off value travels
            /// with its own save. Changes that arrive while the surface is loading are ignored.
            /// </summary>
            internal void OnToggled(bool isOn)
            {
                ToggleApplier applier = new ToggleApplier();
                applier.Owner = this;
                applier.IsOn = isOn;
                if (Owner.Owner._loading)
                {
                    return;
                }
                Owner.Owner.SaveWithToast(this.caption, new Action(applier.ApplyToggle));
            }
        }

        private sealed class ToggleApplier
        {
            public bool IsOn;

            public ToggleBinding Owner;

            public Action<DaqiqInvoicePrintAppearanceOptions> cachedSetter;

            /// <summary>
            /// Passes ApplySetter to the static RunWithoutEvents overload that takes an options
            /// callback, then runs the row's extra action, if any, with the same value. The cached
            /// delegate lives only as long as this applier, which serves one change.
            /// </summary>
            internal void ApplyToggle()
            {
                PrintCenterWpfSurface.RunWithoutEvents(cachedSetter ?? (cachedSetter = new Action<DaqiqInvoicePrintAppearanceOptions>(this.ApplySetter)));
                Owner.extraAction?.Invoke(IsOn);
            }

            internal void ApplySetter(DaqiqInvoicePrintAppearanceOptions options)
            {
                Owner.setter(options, IsOn);
            }
        }

        /// <summary>
        /// Carries the logo flag so the per-binding callback from ApplyLogoToDocuments can set
        /// ShowLogo on each binding it receives.
        /// </summary>
        private sealed class LogoFlagSetter
        {
            public bool IsLogoShown;

            internal void ApplyLogo(DaqiqDocumentPrintBinding binding)
            {
                binding.ShowLogo = IsLogoShown;
            }
        }

        private sealed class BarcodeToggleHandler
        {
            public string selectedMode;

            public InvoiceAppearanceBinder Owner;

            public Action<DaqiqInvoicePrintAppearanceOptions> cachedApply;

            /// <summary>
            /// Example for ApplyBarcodeMode: selecting BLw stores mode BLw with the barcode hidden,
            /// and selecting cjU stores cjU with the barcode shown. UpdateToggleState checks the
            /// toggle under the same rule.
            /// </summary>
            internal void ApplyMode()
            {
                PrintCenterWpfSurface.RunWithoutEvents(cachedApply ?? (cachedApply = new Action<DaqiqInvoicePrintAppearanceOptions>(this.ApplyBarcodeMode)));
            }

            internal void ApplyBarcodeMode(DaqiqInvoicePrintAppearanceOptions options)
            {
                if (PrintCenterWpfSurface.IsSameText(selectedMode, UiStrings.BLw()))
                {
                    options.BarcodeMode = UiStrings.BLw();
                    options.ShowBarcode = false;
                    return;
                }
                options.BarcodeMode = selectedMode;
                options.ShowBarcode = true;
            }

            internal void UpdateToggleState()
            {
                // Checked for every mode except BLw, matching the ShowBarcode value
                // ApplyBarcodeMode writes. tglBarcodeRef is dereferenced directly; the caller
                // checks it for null first.
                Owner.tglBarcodeRef.IsChecked = !PrintCenterWpfSurface.IsSameText(selectedMode, UiStrings.BLw());
            }
        }

        private sealed class DefaultAppearanceLoader
        {
            public DaqiqInvoicePrintAppearanceOptions DefaultOptions;

            public DaqiqInvoicePrintAppearanceOptions now;

            public InvoiceAppearanceBinder Owner;

            public Action<DaqiqInvoicePrintAppearanceOptions> cachedCopy;

            internal void ApplyDefaults()
            {
                PrintCenterWpfSurface.RunWithoutEvents(cachedCopy ?? (cachedCopy = new Action<DaqiqInvoicePrintAppearanceOptions>(this.CopyDefaults)));
            }

            /// <summary>
            /// Every field is copied from DefaultOptions except ShowExpenses and
            /// ExpensesExplicitlyConfigured, which are both set to true whatever the defaults hold.
            /// </summary>
            internal void CopyDefaults(DaqiqInvoicePrintAppearanceOptions options)
            {
                options.ShowExpenses = true;
                options.ExpensesExplicitlyConfigured = true;
                options.ShowExtra = DefaultOptions.ShowExtra;
                options.ShowInvoiceDiscount = DefaultOptions.ShowInvoiceDiscount;
                options.ShowLineDiscount = DefaultOptions.ShowLineDiscount;
                options.ShowTax = DefaultOptions.ShowTax;
                options.ShowNet = DefaultOptions.ShowNet;
                options.ShowRemaining = DefaultOptions.ShowRemaining;
                options.ShowPreviousBalance = DefaultOptions.ShowPreviousBalance;
                options.ShowLineNotes = DefaultOptions.ShowLineNotes;
                options.ShowUnit = DefaultOptions.ShowUnit;
                options.ShowLogo = DefaultOptions.ShowLogo;
                options.ShowBarcode = DefaultOptions.ShowBarcode;
                options.BarcodeMode = DefaultOptions.BarcodeMode;
                options.ShowReturnPolicy = DefaultOptions.ShowReturnPolicy;
                options.ShowContactInfo = DefaultOptions.ShowContactInfo;
            }

            /// <summary>
            /// Toggles are set from now in the order they were added, and then the barcode segment
            /// is derived. Example: ShowBarcode false gives BLw; ShowBarcode true with mode cjU
            /// gives cjU; ShowBarcode true with any other mode gives cJU.
            /// </summary>
            internal void RefreshToggles()
            {
                foreach (KeyValuePair<ToggleButton, Func<DaqiqInvoicePrintAppearanceOptions, bool>> pair in Owner.toggles)
                {
                    pair.Key.IsChecked = pair.Value(now);
                }
                Owner.setBarcodeSegment?.Invoke(!now.ShowBarcode ? UiStrings.BLw() : PrintCenterWpfSurface.IsSameText(now.BarcodeMode, UiStrings.cjU()) ? UiStrings.cjU() : UiStrings.cJU());
            }
        }

        /// <summary>
        /// Holds one key and value and writes them through DaqiqSettingsService for the current
        /// user ID from AppSettings2, with the aAp message text.
        /// </summary>
        private sealed class SettingSaver
        {
            public string key;

            public string value;

            internal void SaveSetting()
            {
                RalveDor.Models.DaqiqSettingsService.Set(key, value, global::App.AppSettings2.Default.CurrentUserID, MessageTexts.aAp());
            }
        }

        /// <summary>
        /// Holds the customer-split panel's segment callbacks and toggles. Each change goes through
        /// a small saver object and SaveWithToast, with the toast text chosen from the new value.
        /// </summary>
        private sealed class CustomerSplitBinder
        {
            public PrintCenterWpfSurface Owner;

            public Action<string> setSplitModeSegment;

            public ToggleButton tglSplitMaster;

            public Action<string> setGroupingSegment;

            public ToggleButton tglShowPrices;

            public ToggleButton tglFastFoodAuto;

            public Action RefreshAction;

            /// <summary>
            /// Example: enabled true stores BLX and selects the BLX segment, and false stores and
            /// selects BLw. The segment is set after the save request, and only if its callback
            /// exists.
            /// </summary>
            internal void SetSplitMode(bool enabled)
            {
                SplitModeSaver saver = new SplitModeSaver();
                saver.targetMode = enabled ? UiStrings.BLX() : UiStrings.BLw();
                Owner.SaveWithToast(enabled ? MessageTexts.aAq() : MessageTexts.aAQ(), new Action(saver.SaveSplitMode));
                setSplitModeSegment?.Invoke(saver.targetMode);
            }

            /// <summary>
            /// Saves the chosen mode. When a master toggle exists, it is checked for any mode other
            /// than BLw, so the toggle and the segment agree.
            /// </summary>
            internal void OnSplitModeChanged(string mode)
            {
                SplitModeToggleSaver saver = new SplitModeToggleSaver();
                saver.Owner = this;
                saver.mode = mode;
                Owner.SaveWithToast(MessageTexts.aAR(), new Action(saver.SaveMode));
                if (tglSplitMaster != null)
                {
                    Owner.RunWithoutEvents(new Action(saver.SyncSplitMasterToggle));
                }
            }

            internal void SetGrouping(string grouping)
            {
                GroupingSaver saver = new GroupingSaver();
                saver.grouping = grouping;
                Owner.SaveWithToast(MessageTexts.aAr(), new Action(saver.SaveGrouping));
            }

            internal void SetShowPrices(bool enabled)
            {
                ShowPricesSaver saver = new ShowPricesSaver();
                saver.IsEnabled = enabled;
                // The toast text follows the new value: aAs when prices are shown, aAS when they
                // are not.
                Owner.SaveWithToast(saver.IsEnabled ? MessageTexts.aAs() : MessageTexts.aAS(), new Action(saver.SaveShowPrices));
            }

            internal void SetFastFoodAuto(bool enabled)
            {
                FastFoodAutoSaver saver = new FastFoodAutoSaver();
                saver.IsEnabled = enabled;
                Owner.SaveWithToast(saver.IsEnabled ? MessageTexts.aAt() : MessageTexts.aAT(), new Action(saver.SaveFastFoodAuto));
            }

            /// <summary>
            /// The take-away preview passes false as the first argument and the delivery preview
            /// passes true. Both pass null as the third argument.
            /// </summary>
            internal void PreviewTakeAway(object sender, RoutedEventArgs e)
            {
                Owner.PrintInvoicePreview(false, InvoiceSaleMode.TakeAway, null);
            }

            internal void PreviewDelivery(object sender, RoutedEventArgs e)
            {
                Owner.PrintInvoicePreview(true, InvoiceSaleMode.Delivery, null);
            }

            /// <summary>
            /// Saves the fixed split values through the shared callback cached in
            /// DelegateCache.SaveCustomerSplitSettingsAction, then refreshes the controls through
            /// RefreshSplitControls, whose delegate is cached in RefreshAction.
            /// </summary>
            internal void ResetSplitSettings()
            {
                Owner.SaveWithToast(MessageTexts.aAU(), DelegateCache.SaveCustomerSplitSettingsAction ?? (DelegateCache.SaveCustomerSplitSettingsAction = new Action(DelegateCache.ProfileCallbacks.SaveCustomerSplitSettings)));
                Owner.RunWithoutEvents(RefreshAction ?? (RefreshAction = new Action(this.RefreshSplitControls)));
            }

            /// <summary>
            /// Sets the controls to the values SaveCustomerSplitSettings writes. tglSplitMaster,
            /// tglShowPrices and tglFastFoodAuto are dereferenced without checks, so they must be
            /// set before a reset; the segment callbacks may be null.
            /// </summary>
            internal void RefreshSplitControls()
            {
                tglSplitMaster.IsChecked = false;
                setSplitModeSegment?.Invoke(UiStrings.BLw());
                setGroupingSegment?.Invoke(UiStrings.BLZ());
                tglShowPrices.IsChecked = true;
                tglFastFoodAuto.IsChecked = false;
            }
        }

        /// <summary>
        /// Each saver class below holds one value captured by a handler, so the parameterless
        /// Action passed to SaveWithToast can write that value when it runs.
        /// </summary>
        private sealed class SplitModeSaver
        {
            public string targetMode;

            internal void SaveSplitMode()
            {
                DaqiqPrintCenterService.SaveCustomerSplitMode(targetMode);
            }
        }

        private sealed class SplitModeToggleSaver
        {
            public string mode;

            public CustomerSplitBinder Owner;

            internal void SaveMode()
            {
                DaqiqPrintCenterService.SaveCustomerSplitMode(mode);
            }

            internal void SyncSplitMasterToggle()
            {
                Owner.tglSplitMaster.IsChecked = !PrintCenterWpfSurface.IsSameText(mode, UiStrings.BLw());
            }
        }

        private sealed class GroupingSaver
        {
            public string grouping;

            internal void SaveGrouping()
            {
                DaqiqPrintCenterService.SaveCustomerSplitGrouping(grouping);
            }
        }

        private sealed class ShowPricesSaver
        {
            public bool IsEnabled;

            internal void SaveShowPrices()
            {
                DaqiqPrintCenterService.SaveCustomerSplitShowPrices(IsEnabled);
            }
        }

        private sealed class FastFoodAutoSaver
        {
            public bool IsEnabled;

            internal void SaveFastFoodAuto()
            {
                DaqiqPrintCenterService.SaveFastFoodAutoOrderNoInNormalMode(IsEnabled);
            }
        }

        /// <summary>
        /// Holds the restaurant tab's auto-copy combo box, segment callbacks and station-routing
        /// toggle. The template and kitchen-printer combo boxes are read from the owner instead.
        /// </summary>
        private sealed class RestaurantTabBinder
        {
            public PrintCenterWpfSurface Owner;

            public ComboBox cboAutoCopy;

            public Action<string> setNormalBehaviorSeg;

            public Action<string> setSendModeSeg;

            public ToggleButton tglStationRouting;

            public Action ReloadAction;

            /// <summary>
            /// The template code is read from the owner's combo box only after the _loading check.
            /// It is then saved as the default restaurant template, and InitializeRows runs
            /// afterwards.
            /// </summary>
            internal void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                DefaultTemplateSaver saver = new DefaultTemplateSaver();
                if (Owner._loading)
                {
                    return;
                }
                saver.code = global::ItemEditor.ControlFactory.GetComboBoxValue(Owner._cboRestaurantTemplate);
                Owner.SaveWithToast(UiStrings.BLq(), new Action(saver.SaveDefaultTemplate));
                Owner.InitializeRows();
            }

            internal void OnNormalBehaviorChanged(string mode)
            {
                NormalBehaviorSaver saver = new NormalBehaviorSaver();
                saver.mode = mode;
                Owner.SaveWithToast(UiStrings.BLs(), new Action(saver.SaveNormalBehavior));
            }

            internal void OnAutoCopyChanged(object sender, SelectionChangedEventArgs e)
            {
                AutoCopyModeSaver saver = new AutoCopyModeSaver();
                if (Owner._loading)
                {
                    return;
                }
                // The value is read only when not loading, so filling the combo box from stored
                // settings does not write it back.
                saver.mode = global::ItemEditor.ControlFactory.GetComboBoxValue(cboAutoCopy);
                Owner.SaveWithToast(MessageTexts.aAu(), new Action(saver.SaveAutoCopy));
            }

            internal void OnKitchenPrinterChanged(object sender, SelectionChangedEventArgs e)
            {
                KitchenPrinterSaver saver = new KitchenPrinterSaver();
                if (Owner._loading)
                {
                    return;
                }
                // Order: the printer name is written into the BLJ profile through MutateProfile,
                // then the main kitchen connection pill and label are updated for that name, and
                // InitializeRows runs last.
                saver.selectedPrinter = global::ItemEditor.ControlFactory.GetComboBoxValue(Owner._cboMainKitchenPrinter);
                Owner.MutateProfile(UiStrings.BLJ(), MessageTexts.aAV(), new Action<PrintConfig>(saver.ApplyPrinterName), false);
                Owner.ApplyPrinterStatus(Owner._mainKitchenConnPill, Owner._mainKitchenConnLabel, saver.selectedPrinter);
                Owner.InitializeRows();
            }

            internal void OnSendModeChanged(string value)
            {
                SendModeSaver saver = new SendModeSaver();
                saver.val = value;
                Owner.SaveWithToast(MessageTexts.aAv(), new Action(saver.SaveSendMode));
            }

            /// <summary>
            /// Example: enabled true stores UiStrings.Ro under the hFp key with toast aAw, and
            /// false stores RP with toast aAW.
            /// </summary>
            internal void OnStationRoutingChanged(bool enabled)
            {
                StationRoutingSaver saver = new StationRoutingSaver();
                saver.IsStationRouting = enabled;
                Owner.SaveWithToast(saver.IsStationRouting ? MessageTexts.aAw() : MessageTexts.aAW(), new Action(saver.SaveStationRouting));
            }

            internal void TestKitchenPrint(object sender, RoutedEventArgs e)
            {
                try
                {
                    string printerName = global::ItemEditor.ControlFactory.GetComboBoxValue(Owner._cboMainKitchenPrinter);
                    DaqiqKitchenTicketPrinter.PreviewOrTestKitchenTicket(false, printerName, null);
                    // The success toast is shown only when PreviewOrTestKitchenTicket returns
                    // without throwing; a failure goes to DaqiqUiGuard.Report instead.
                    Owner._toast.Show(MessageTexts.aAX(), true);
                }
                catch (Exception ex)
                {
                    DaqiqUiGuard.Report(ex, MessageTexts.aAx(), UiStrings.IAJ(), MessageTexts.aAY(), DaqiqErrorCategory.Printing, DaqiqErrorSeverity.Error);
                }
            }

            internal void ResetRestaurantSettings()
            {
                // Follows the same order as the other resets: save the fixed values through the
                // cached DelegateCache callback, refresh the controls, and then rebuild rows with
                // InitializeRows.
                Owner.SaveWithToast(MessageTexts.aAy(), DelegateCache.SaveRestaurantSettingsAction ?? (DelegateCache.SaveRestaurantSettingsAction = new Action(DelegateCache.ProfileCallbacks.SaveRestaurantSettings)));
                Owner.RunWithoutEvents(ReloadAction ?? (ReloadAction = new Action(this.RefreshRestaurantControls)));
                Owner.InitializeRows();
            }

            /// <summary>
            /// Sets each control to the value SaveRestaurantSettings writes. The send-mode segment
            /// gets RP, matching the Ibk value, and tglStationRouting is dereferenced without a
            /// null check.
            /// </summary>
            internal void RefreshRestaurantControls()
            {
                global::ItemEditor.ControlFactory.SelectComboBoxValue(Owner._cboRestaurantTemplate, UiStrings.BkU());
                setNormalBehaviorSeg?.Invoke(UiStrings.BLr());
                global::ItemEditor.ControlFactory.SelectComboBoxValue(cboAutoCopy, UiStrings.BLt());
                setSendModeSeg?.Invoke(UiStrings.RP());
                tglStationRouting.IsChecked = false;
            }
        }

        private sealed class DefaultTemplateSaver
        {
            public string code;

            internal void SaveDefaultTemplate()
            {
                DaqiqPrintCenterService.SetDefaultRestaurantTemplateCode(code);
            }
        }

        private sealed class NormalBehaviorSaver
        {
            public string mode;

            internal void SaveNormalBehavior()
            {
                DaqiqPrintCenterService.SaveRestaurantNormalModeBehavior(mode);
            }
        }

        private sealed class AutoCopyModeSaver
        {
            public string mode;

            internal void SaveAutoCopy()
            {
                DaqiqPrintCenterService.SaveRestaurantAutoCopyMode(mode);
            }
        }

        private sealed class KitchenPrinterSaver
        {
            public string selectedPrinter;

            /// <summary>
            /// Used through MutateProfile, which supplies the PrintConfig; only PrinterName is
            /// changed.
            /// </summary>
            internal void ApplyPrinterName(PrintConfig config)
            {
                config.PrinterName = selectedPrinter;
            }
        }

        private sealed class SendModeSaver
        {
            public string val;

            internal void SaveSendMode()
            {
                // Writes under the Ibk key, the same key SaveRestaurantSettings resets to RP.
                RalveDor.Models.DaqiqSettingsService.Set(UiStrings.Ibk(), val, global::App.AppSettings2.Default.CurrentUserID, MessageTexts.aAZ());
            }
        }

        private sealed class StationRoutingSaver
        {
            public bool IsStationRouting;

            internal void SaveStationRouting()
            {
                RalveDor.Models.DaqiqSettingsService.Set(UiStrings.hFp(), (IsStationRouting ? UiStrings.Ro() : UiStrings.RP()), global::App.AppSettings2.Default.CurrentUserID, MessageTexts.aAz());
            }
        }

        private sealed partial class EditorSectionState
        {
            /// <summary>
            /// Groups the state of one editor section: the panel hosting its rows, the row list,
            /// the owning surface and a slot for a rebuild delegate.
            /// </summary>
            public StackPanel rowsHost;

            public List<PrintCenterWpfSurface.EditorRow> editorRows;

            public PrintCenterWpfSurface Owner;

            public Action RebuildAction;
        }
    }
}
