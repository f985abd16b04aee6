/*
 * Builds and saves the kitchen station editor, and supplies the small callback holders that the
 * print settings surface passes to its save, profile and lookup helpers. RebuildRows loads every
 * station, creates one grid row of live controls per station and records them in EditorRow
 * entries, which SaveStations later reads back in display order. Every other nested class captures
 * a few values (a document key, a flag, a combo box, the owner) so that one of its instance
 * methods can be handed over as an Action, an Action of a binding or print config, or a LINQ
 * predicate. The combo-box and preview handlers return early while the owner's _loading flag is
 * set, and many of them call InitializeRows after saving. Owner._restaurantPrinterCombos is shared
 * state that each rebuild clears and then refills with one printer combo per station.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReborts.Foater;
using RalveDor.Classes;
using RalveDor.Models;
using ItemEditor;

namespace RalveDor.AppForms.Settings
{
    public sealed partial class PrintCenterWpfSurface : UserControl
    {
        private sealed partial class EditorSectionState
        {
            /// <summary>
            /// Rebuilds every station row from the station service, replacing all rows currently
            /// shown. Returns false, after reporting the error, when the stations cannot be loaded.
            /// </summary>
            internal bool RebuildRows()
            {
                // All three collections are cleared before loading, so a repeated rebuild (for
                // example from Refresh) never keeps rows or printer combos from the previous
                // build.
                rowsHost.Children.Clear();
                editorRows.Clear();
                Owner._restaurantPrinterCombos.Clear();

                List<KitchenStationInfo> stations;
                try
                {
                    // If loading throws, the error is reported and the method returns false,
                    // leaving the host empty because it was cleared above.
                    stations = MelroliaKitchenStationService.GetAllCategoriesWithStations();
                }
                catch (Exception ex)
                {
                    MelroliaUiGuard.Report(ex, nameof(PrintCenterWpfSurface), nameof(RebuildRows), null, MelroliaErrorCategory.Printing, MelroliaErrorSeverity.Error);
                    return false;
                }

                // An empty station list shows a muted message instead of rows and still counts as
                // success, so RefreshRowsClicked shows its success toast.
                if (stations.Count == 0)
                {
                    rowsHost.Children.Add(new Border
                    {
                        Padding = new Thickness(16),
                        Child = new TextBlock
                        {
                            Text = Messages.MessageTexts.aaA(),
                            Foreground = FormKit.MutedBrush(),
                            TextWrapping = TextWrapping.Wrap
                        }
                    });
                    return true;
                }

                // fallbackOrder is the 1-based position in the loaded list and goes up for every
                // station, whether or not that station's stored order is used.
                int fallbackOrder = 1;
                foreach (KitchenStationInfo station in stations)
                {
                    var row = new StationRow { section = this, info = station };
                    // A stored SortOrder is kept only when it lies between 1 and 8999; otherwise
                    // the position is used. For stored values 5, 0 and 9000 the rows get 5, 2 and
                    // 3. SaveStations renumbers by position anyway, so this value only lives on
                    // the EditorRow.
                    int sortOrder = station.SortOrder > 0 && station.SortOrder < 9000 ? station.SortOrder : fallbackOrder;
                    fallbackOrder++;

                    var rowBorder = new Border
                    {
                        BorderBrush = FormKit.LineBrush(),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Padding = new Thickness(10, 7, 10, 7)
                    };
                    // Cells are placed in row 0, columns 0 to 5 of the grid from
                    // BuildMatrixHeaderGrid: name, window name, printer, customer stub, kitchen
                    // ticket and actions.
                    Grid rowGrid = PrintCenterWpfSurface.BuildMatrixHeaderGrid();

                    var nameText = new TextBlock
                    {
                        Text = station.CategoryName,
                        FontSize = 12.4,
                        FontWeight = FontWeights.Bold,
                        Foreground = FormKit.TextBrush(),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    PrintCenterWpfSurface.AddToGridCell(rowGrid, nameText, 0, 0);

                    // The window name box is read-only when Owner._canEdit is false, accepts at
                    // most 120 characters, and its tooltip is built around the category name.
                    row.txtWindow = new TextBox
                    {
                        Text = station.WindowName ?? string.Empty,
                        Height = 32,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(8, 2, 8, 2),
                        Margin = new Thickness(0, 0, 8, 0),
                        BorderBrush = FormKit.LineBrush(),
                        Background = Brushes.White,
                        IsReadOnly = !Owner._canEdit,
                        MaxLength = 120,
                        ToolTip = string.Concat(Messages.MessageTexts.aaa(), station.CategoryName, Messages.MessageTexts.aaB())
                    };
                    PrintCenterWpfSurface.AddToGridCell(rowGrid, row.txtWindow, 0, 1);

                    row.cmbPrinter = ControlFactory.CreateComboBox();
                    row.cmbPrinter.Margin = new Thickness(0, 0, 8, 0);
                    row.cmbPrinter.IsEnabled = Owner._canEdit;
                    // The combo is filled with the station's current printer name passed in, and
                    // it is also registered in the owner's shared list of restaurant printer
                    // combos.
                    Owner.PopulateCleanPrinterList(row.cmbPrinter, station.PrinterName);
                    Owner._restaurantPrinterCombos.Add(row.cmbPrinter);
                    PrintCenterWpfSurface.AddToGridCell(rowGrid, row.cmbPrinter, 0, 2);

                    // editor stays null until the EditorRow is built below. The toggle callbacks
                    // check for null, so a callback that fires while the toggles are being created
                    // does not touch a missing row.
                    row.editor = null;
                    ToggleButton customerStubToggle = ControlFactory.CreateToggleSwitch(station.PrintCustomerStub, row.OnCustomerStubChanged, Owner._canEdit, Messages.MessageTexts.aab());
                    PrintCenterWpfSurface.AddToGridCell(rowGrid, customerStubToggle, 0, 3);
                    // The kitchen ticket switch starts from station.IsActive and is saved back
                    // into IsActive.
                    ToggleButton kitchenTicketToggle = ControlFactory.CreateToggleSwitch(station.IsActive, row.OnKitchenTicketChanged, Owner._canEdit, Messages.MessageTexts.aaC());
                    PrintCenterWpfSurface.AddToGridCell(rowGrid, kitchenTicketToggle, 0, 4);

                    // The badge and its label are left unstyled here. They are stored on the
                    // EditorRow and styled by ApplyBehaviorBadge, which runs after the row is
                    // built and again whenever either toggle changes.
                    var behaviorLabel = new TextBlock
                    {
                        FontSize = 10.6,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var behaviorBadge = new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(7, 2, 7, 2),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = behaviorLabel
                    };
                    Button previewButton = FormKit.SecondaryButton(Messages.MessageTexts.aac(), 66);
                    previewButton.Height = 28;
                    previewButton.FontSize = 11;
                    // The preview reads the row's live window text and printer combo at click
                    // time, not the values that were loaded.
                    previewButton.Click += row.PreviewKitchenTicket;

                    var actions = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    actions.Children.Add(behaviorBadge);
                    actions.Children.Add(previewButton);
                    PrintCenterWpfSurface.AddToGridCell(rowGrid, actions, 0, 5);

                    // EditorRow keeps references to the live controls, so SaveStations reads what
                    // the user has edited rather than the loaded KitchenStationInfo.
                    row.editor = new EditorRow
                    {
                        CategoryId = station.CategoryID,
                        CategoryName = station.CategoryName,
                        SortOrder = sortOrder,
                        WindowNameBox = row.txtWindow,
                        PrinterCombo = row.cmbPrinter,
                        CustomerStubToggle = customerStubToggle,
                        KitchenTicketToggle = kitchenTicketToggle,
                        BehaviorBadge = behaviorBadge,
                        BehaviorLabel = behaviorLabel
                    };
                    PrintCenterWpfSurface.ApplyBehaviorBadge(row.editor);
                    editorRows.Add(row.editor);

                    rowBorder.Child = rowGrid;
                    rowsHost.Children.Add(rowBorder);
                }
                return true;
            }

            /// <summary>
            /// The success toast appears only when the rebuild worked; a failed load has already
            /// been reported inside RebuildRows.
            /// </summary>
            internal void RefreshRowsClicked(object sender, RoutedEventArgs e)
            {
                if (RebuildRows())
                    Owner._toast.Show(Messages.MessageTexts.aaD(), true);
            }

            /// <summary>
            /// Switches the customer stub on for every row and refreshes each badge. Nothing is
            /// persisted here; the values are stored only when SaveStations runs.
            /// </summary>
            internal void EnableCustomerStubs(object sender, RoutedEventArgs e)
            {
                foreach (EditorRow row in editorRows)
                {
                    row.CustomerStubToggle.IsChecked = true;
                    PrintCenterWpfSurface.ApplyBehaviorBadge(row);
                }
            }

            internal void ConfirmAndSave()
            {
                // Saving is refused with a failure toast when the table service reports that
                // tables are unavailable. Otherwise SaveStations is handed to the owner's
                // SaveWithToast as a parameterless action.
                if (!MelroliaRestaurantTableService.AreTablesAvailable())
                {
                    Owner._toast.Show(Messages.MessageTexts.aad(), false);
                    return;
                }
                Owner.SaveWithToast(Messages.MessageTexts.aaE(), new Action(SaveStations));
            }

            internal void SaveStations()
            {
                // The whole list is written in one call. SortOrder is renumbered 1, 2, 3 and so on
                // by row position, so with three rows the saved orders are always 1 to 3, whatever
                // the stored values were.
                var stations = new List<KitchenStationInfo>();
                int order = 1;
                foreach (EditorRow row in editorRows)
                {
                    // Window and printer text is trimmed, with null becoming an empty string. A
                    // toggle whose IsChecked is null is saved as false.
                    stations.Add(new KitchenStationInfo
                    {
                        CategoryID = row.CategoryId,
                        CategoryName = row.CategoryName,
                        WindowName = (row.WindowNameBox.Text ?? string.Empty).Trim(),
                        PrinterName = (ControlFactory.GetComboBoxValue(row.PrinterCombo) ?? string.Empty).Trim(),
                        PrintCustomerStub = row.CustomerStubToggle.IsChecked.GetValueOrDefault(),
                        IsActive = row.KitchenTicketToggle.IsChecked.GetValueOrDefault(),
                        SortOrder = order++
                    });
                }
                MelroliaKitchenStationService.SaveStations(stations);
            }
        }

        /// <summary>
        /// Per-row callback target that links a station's loaded info, its live controls, its
        /// EditorRow and the section that owns it.
        /// </summary>
        private sealed class StationRow
        {
            public KitchenStationInfo info;
            public EditorRow editor;
            public TextBox txtWindow;
            public ComboBox cmbPrinter;
            public EditorSectionState section;

            /// <summary>
            /// Both toggle callbacks ignore the new value and only restyle the badge, which reads
            /// the toggles directly.
            /// </summary>
            internal void OnCustomerStubChanged(bool isOn)
            {
                if (editor != null)
                    PrintCenterWpfSurface.ApplyBehaviorBadge(editor);
            }

            internal void OnKitchenTicketChanged(bool isOn)
            {
                if (editor != null)
                    PrintCenterWpfSurface.ApplyBehaviorBadge(editor);
            }

            internal void PreviewKitchenTicket(object sender, RoutedEventArgs e)
            {
                try
                {
                    // A blank window name falls back to the category name, so the preview and the
                    // toast always have a label.
                    string windowName = !string.IsNullOrWhiteSpace(txtWindow.Text) ? txtWindow.Text.Trim() : info.CategoryName;
                    string printerName = ControlFactory.GetComboBoxValue(cmbPrinter);
                    // When the row has no printer selected, the main kitchen printer combo is used
                    // if it exists. Otherwise printerName stays blank and is passed on as it is.
                    if (string.IsNullOrWhiteSpace(printerName) && section.Owner._cboMainKitchenPrinter != null)
                        printerName = ControlFactory.GetComboBoxValue(section.Owner._cboMainKitchenPrinter);
                    MelroliaKitchenTicketPrinter.PreviewOrTestKitchenTicket(false, printerName, windowName);
                    section.Owner._toast.Show(Messages.MessageTexts.aae() + windowName + Localization2.UiStrings.Mu(), true);
                }
                catch (Exception ex)
                {
                    // A failed preview is reported through the UI guard rather than thrown, so the
                    // click handler never raises.
                    MelroliaUiGuard.Report(ex, Messages.MessageTexts.aaF(), Localization2.UiStrings.IAJ(), Messages.MessageTexts.aaf(), MelroliaErrorCategory.Printing, MelroliaErrorSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Holds the owner, the active document keys and the header switches that the reset and
        /// default actions work on.
        /// </summary>
        private sealed class CompanyHeaderState
        {
            public PrintCenterWpfSurface owner;
            public IReadOnlyList<string> activeDocs;
            public List<ToggleButton> switches;

            internal void OpenLinkedScreen()
            {
                owner.ShowScreen(Localization2.UiStrings.It());
            }

            internal void ResetBindingsToDefaults()
            {
                // The defaults are saved first through SaveWithToast, and then SetSwitchPattern is
                // run through RunWithoutEvents so that the switches show the same values.
                owner.SaveWithToast(Messages.MessageTexts.aaG(), new Action(ApplyDefaultPrintFlags));
                owner.RunWithoutEvents(new Action(SetSwitchPattern));
            }

            internal void ApplyDefaultPrintFlags()
            {
                // Every binding is loaded, only those whose DocumentKey matches an active document
                // are changed, and the complete list, including the unchanged bindings, is saved
                // back.
                List<MelroliaDocumentPrintBinding> bindings = MelroliaPrintCenterService.LoadBindings();
                foreach (MelroliaDocumentPrintBinding binding in bindings.Where(MatchesActiveDocument))
                {
                    // The four values written here (logo on, signature off, stamp off, social QR
                    // on) are the same on, off, off, on sequence that SetSwitchPattern applies to
                    // each group of four switches.
                    binding.ShowLogo = true;
                    binding.ShowSignature = false;
                    binding.ShowStamp = false;
                    binding.ShowSocialQr = true;
                }
                MelroliaPrintCenterService.SaveBindings(bindings);
                // After the bindings are saved, the invoice appearance options also get their logo
                // flag through the cached EnableLogo callback.
                PrintCenterWpfSurface.RunWithoutEvents(new Action<MelroliaInvoicePrintAppearanceOptions>(DelegateCache.ProfileCallbacks.EnableLogo));
            }

            internal bool MatchesActiveDocument(MelroliaDocumentPrintBinding binding)
            {
                var matcher = new DocumentKeyMatcher { binding = binding };
                // A binding matches when any active document key equals its DocumentKey according
                // to IsSameText; with no active documents nothing matches and no binding is
                // changed.
                return activeDocs.Any(matcher.MatchesDocumentKey);
            }

            internal void SetSwitchPattern()
            {
                // Each block of four switches is set on, off, off, on. For eight switches, indices
                // 0 to 7 give on, off, off, on, on, off, off, on.
                for (int i = 0; i < switches.Count; i++)
                    switches[i].IsChecked = i % 4 == 0 || i % 4 == 3;
            }
        }

        /// <summary>
        /// Turns a switch's bool callback into a save of one flag on the binding for key, using the
        /// SaveWithToast overload that takes an action on a binding.
        /// </summary>
        private sealed class DocumentKeyToggles
        {
            public string key;

            internal void ApplyLogoToggle(bool isOn)
            {
                // The setter captures the switch value so its method can be passed as the binding
                // action.
                var setter = new ShowLogoSetter { enabled = isOn };
                PrintCenterWpfSurface.SaveWithToast(key, new Action<MelroliaDocumentPrintBinding>(setter.SetShowLogo));
                // The logo flag is also copied to the invoice appearance options, but only when
                // key equals one specific UiStrings key.
                if (PrintCenterWpfSurface.IsSameText(key, Localization2.UiStrings.BLg()))
                    PrintCenterWpfSurface.RunWithoutEvents(new Action<MelroliaInvoicePrintAppearanceOptions>(setter.SetShowLogoOptions));
            }

            internal void ApplySignatureToggle(bool isOn)
            {
                var setter = new ShowSignatureSetter { enabled = isOn };
                PrintCenterWpfSurface.SaveWithToast(key, new Action<MelroliaDocumentPrintBinding>(setter.SetShowSignature));
            }

            internal void ApplyStampToggle(bool isOn)
            {
                var setter = new ShowStampSetter { enabled = isOn };
                PrintCenterWpfSurface.SaveWithToast(key, new Action<MelroliaDocumentPrintBinding>(setter.SetShowStamp));
            }

            internal void ApplySocialQrToggle(bool isOn)
            {
                var setter = new ShowSocialQrSetter { enabled = isOn };
                PrintCenterWpfSurface.SaveWithToast(key, new Action<MelroliaDocumentPrintBinding>(setter.SetShowSocialQr));
            }
        }

        /// <summary>
        /// Value holder whose methods write the captured flag either into a document binding or
        /// into the invoice appearance options.
        /// </summary>
        private sealed class ShowLogoSetter
        {
            public bool enabled;

            internal void SetShowLogo(MelroliaDocumentPrintBinding binding)
            {
                binding.ShowLogo = enabled;
            }

            internal void SetShowLogoOptions(MelroliaInvoicePrintAppearanceOptions options)
            {
                options.ShowLogo = enabled;
            }
        }

        /// <summary>
        /// Captures a signature flag so that SetShowSignature can be passed to SaveWithToast as the
        /// binding action.
        /// </summary>
        private sealed class ShowSignatureSetter
        {
            public bool enabled;

            internal void SetShowSignature(MelroliaDocumentPrintBinding binding)
            {
                binding.ShowSignature = enabled;
            }
        }

        /// <summary>
        /// Captures a stamp flag so that SetShowStamp can be passed to SaveWithToast as the binding
        /// action.
        /// </summary>
        private sealed class ShowStampSetter
        {
            public bool enabled;

            internal void SetShowStamp(MelroliaDocumentPrintBinding binding)
            {
                binding.ShowStamp = enabled;
            }
        }

        /// <summary>
        /// Captures a social QR flag so that SetShowSocialQr can be passed to SaveWithToast as the
        /// binding action.
        /// </summary>
        private sealed class ShowSocialQrSetter
        {
            public bool enabled;

            internal void SetShowSocialQr(MelroliaDocumentPrintBinding binding)
            {
                binding.ShowSocialQr = enabled;
            }
        }

        /// <summary>
        /// Predicate holder used by MatchesActiveDocument to compare one binding's DocumentKey with
        /// each active document key.
        /// </summary>
        private sealed class DocumentKeyMatcher
        {
            public MelroliaDocumentPrintBinding binding;

            internal bool MatchesDocumentKey(string documentKey)
            {
                return PrintCenterWpfSurface.IsSameText(documentKey, binding.DocumentKey);
            }
        }

        /// <summary>
        /// Adapts a bool callback, save, into the parameterless Action that SaveWithToast takes,
        /// with what as the toast subject.
        /// </summary>
        private sealed class PendingSaveAction
        {
            public PrintCenterWpfSurface owner;
            public string what;
            public Action<bool> save;

            internal void SaveWithPending(bool isOn)
            {
                // A new invoker is made for each toggle, so the value it saves is fixed at the
                // moment the switch changes.
                var invoker = new PendingSaveInvoker { parent = this, on = isOn };
                owner.SaveWithToast(what, new Action(invoker.InvokeSave));
            }
        }

        private sealed class PendingSaveInvoker
        {
            public bool on;
            public PendingSaveAction parent;

            /// <summary>
            /// Forwards the captured value to the parent's save delegate when SaveWithToast runs
            /// it.
            /// </summary>
            internal void InvokeSave()
            {
                parent.save(on);
            }
        }

        /// <summary>
        /// Each pair holds a combo, whose Tag is the storage key, and the value that the combo and
        /// the store should be set to.
        /// </summary>
        private sealed class PrinterChoicesEditor
        {
            public PrintCenterWpfSurface owner;
            public List<KeyValuePair<ComboBox, string>> combos;

            internal void ApplyChoices()
            {
                owner.SaveWithToast(Messages.MessageTexts.aag(), new Action(WriteChangedChoices));
                owner.RunWithoutEvents(new Action(WriteChoicesToCombos));
            }

            /// <summary>
            /// A value is written only when a stored choice already exists and differs from the
            /// pair's value. A key with no stored choice (null) is left unwritten.
            /// </summary>
            internal void WriteChangedChoices()
            {
                foreach (KeyValuePair<ComboBox, string> pair in combos)
                {
                    string key = Convert.ToString(pair.Key.Tag);
                    string stored = FatoraReportA4ModernTheme.ReadStoredChoice(key);
                    if (stored != null && !PrintCenterWpfSurface.IsSameText(stored, pair.Value))
                        FatoraReportA4ModernTheme.WriteChoice(key, pair.Value);
                }
            }

            /// <summary>
            /// Selects each pair's value in its combo; ApplyChoices runs this through
            /// RunWithoutEvents after the save.
            /// </summary>
            internal void WriteChoicesToCombos()
            {
                foreach (KeyValuePair<ComboBox, string> pair in combos)
                    ControlFactory.SelectComboBoxValue(pair.Key, pair.Value);
            }
        }

        private sealed class ChoiceComboHandler
        {
            public string stored;
            public PrintCenterWpfSurface owner;
            public ComboBox combo;
            public string key;
            public string defaultValue;
            public string what;

            /// <summary>
            /// Predicate for finding the combo item whose Tag equals the stored choice.
            /// </summary>
            internal bool MatchesStoredTag(ComboBoxItem item)
            {
                return PrintCenterWpfSurface.IsSameText(Convert.ToString(item.Tag), stored);
            }

            internal void OnChoiceChanged(object sender, SelectionChangedEventArgs e)
            {
                // Changes made while the surface is loading are ignored, so filling the combo does
                // not trigger a save.
                if (owner._loading)
                    return;
                var writer = new ChoiceWriter { parent = this, value = ControlFactory.GetComboBoxValue(combo) };
                // The stored choice, or defaultValue when none is stored, is compared with the new
                // selection, and equal values are not saved. With nothing stored and a default of
                // X, choosing X writes nothing.
                if (PrintCenterWpfSurface.IsSameText(FatoraReportA4ModernTheme.ReadStoredChoice(key) ?? defaultValue, writer.value))
                    return;
                owner.SaveWithToast(what, new Action(writer.WriteChoice));
            }
        }

        /// <summary>
        /// Captures the selected value so that WriteChoice can run later as the SaveWithToast
        /// action, writing under the parent's key.
        /// </summary>
        private sealed class ChoiceWriter
        {
            public string value;
            public ChoiceComboHandler parent;

            internal void WriteChoice()
            {
                FatoraReportA4ModernTheme.WriteChoice(parent.key, value);
            }
        }

        private sealed class TemplateProfileCombos
        {
            public PrintCenterWpfSurface owner;
            public ComboBox template;
            public ComboBox profile;

            /// <summary>
            /// A template change saves the selected code and then rebuilds the rows; InitializeRows
            /// runs after SaveWithToast returns.
            /// </summary>
            internal void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
            {
                if (owner._loading)
                    return;
                var writer = new TemplateCodeWriter { code = ControlFactory.GetComboBoxValue(template) };
                owner.SaveWithToast(Messages.MessageTexts.aaH(), new Action(writer.SaveTemplateCode));
                owner.InitializeRows();
            }

            internal void OnProfileChanged(object sender, SelectionChangedEventArgs e)
            {
                if (owner._loading)
                    return;
                // A profile change sets ProfileKey on the binding for the same UiStrings key that
                // SaveTemplateCode uses, then rebuilds the rows.
                var writer = new ProfileKeyWriter { key = ControlFactory.GetComboBoxValue(profile) };
                owner.SaveWithToast(Messages.MessageTexts.aah(), new Action(writer.SaveProfileKey));
                owner.InitializeRows();
            }

            internal void ResetTemplateAndProfile()
            {
                // Reset saves through the cached ApplyDocumentBindings callback, then puts both
                // combos back to fixed UiStrings values without events, then rebuilds the rows.
                owner.SaveWithToast(Messages.MessageTexts.aaI(), new Action(DelegateCache.ProfileCallbacks.ApplyDocumentBindings));
                owner.RunWithoutEvents(new Action(RestoreComboSelections));
                owner.InitializeRows();
            }

            internal void RestoreComboSelections()
            {
                ControlFactory.SelectComboBoxValue(template, Localization2.UiStrings.ahT());
                ControlFactory.SelectComboBoxValue(profile, Localization2.UiStrings.Blu());
            }
        }

        /// <summary>
        /// Captures the chosen template code for SaveTemplateCode, which stores it under a fixed
        /// UiStrings key.
        /// </summary>
        private sealed class TemplateCodeWriter
        {
            public string code;

            internal void SaveTemplateCode()
            {
                MelroliaPrintCenterService.SetTemplateCode(Localization2.UiStrings.BLG(), code);
            }
        }

        /// <summary>
        /// Captures the chosen profile key; SaveProfileKey saves it through the binding action
        /// ApplyProfileKey.
        /// </summary>
        private sealed class ProfileKeyWriter
        {
            public string key;

            internal void SaveProfileKey()
            {
                PrintCenterWpfSurface.SaveWithToast(Localization2.UiStrings.BLG(), new Action<MelroliaDocumentPrintBinding>(ApplyProfileKey));
            }

            internal void ApplyProfileKey(MelroliaDocumentPrintBinding binding)
            {
                binding.ProfileKey = key;
            }
        }

        private sealed class SurfaceRefHolder
        {
            /// <summary>
            /// The weak reference lets this holder exist without keeping the surface alive; once
            /// the surface is gone, RefreshIfAlive does nothing.
            /// </summary>
            public WeakReference<PrintCenterWpfSurface> weakSelf;

            internal void RefreshIfAlive()
            {
                PrintCenterWpfSurface target;
                if (!weakSelf.TryGetTarget(out target))
                    return;
                var initializer = new SurfaceInitializer { surface = target };
                Action action = initializer.InitializeWhenReady;
                // On the surface's UI thread the refresh runs at once; from any other thread it is
                // queued with BeginInvoke and runs later.
                if (target.Dispatcher.CheckAccess())
                {
                    action();
                    return;
                }
                target.Dispatcher.BeginInvoke(action);
            }
        }

        private sealed class SurfaceInitializer
        {
            public PrintCenterWpfSurface surface;

            internal void InitializeWhenReady()
            {
                // Initialization is skipped while a save or a load is in progress, or before any
                // tab exists.
                if (!surface._saving && !surface._loading && surface._tabs.Items.Count > 0)
                    surface.InitializeSurface();
            }
        }

        /// <summary>
        /// Predicate holder that matches a binding by DocumentKey using IsSameText.
        /// </summary>
        private sealed class BindingLookup
        {
            public string documentKey;

            internal bool MatchesDocument(MelroliaDocumentPrintBinding binding)
            {
                return PrintCenterWpfSurface.IsSameText(binding.DocumentKey, documentKey);
            }
        }

        /// <summary>
        /// Captures the flag for the master show-preview default so it can run as a parameterless
        /// action.
        /// </summary>
        private sealed class MasterPreviewSetter
        {
            public bool on;

            internal void ApplyMasterPreview()
            {
                SettingsService.Printing.PrintProfiles.SetMasterShowPreviewDefault(on);
            }
        }

        private sealed class PreviewDefaultsApplier
        {
            public bool targetPreview;

            /// <summary>
            /// The order is: master default, every profile, the current user's override synced or
            /// cleared, then all preview overrides cleared.
            /// </summary>
            internal void ApplyPreviewEverywhere()
            {
                SettingsService.Printing.PrintProfiles.SetMasterShowPreviewDefault(targetPreview);
                SettingsService.ApplyShowPreviewToAllProfiles(targetPreview);
                MelroliaDocumentPrintSettings.SyncOrClearPreviewOverrideForCurrentUser(targetPreview);
                MelroliaDocumentPrintSettings.ClearAllPreviewOverrides();
            }
        }

        /// <summary>
        /// Captures a code so that selecting it in the owner's _cboPosGeneralTab2 combo can run as
        /// a parameterless action.
        /// </summary>
        private sealed class PosTabSelector
        {
            public string code;
            public PrintCenterWpfSurface owner;

            internal void SelectPosTab()
            {
                ControlFactory.SelectComboBoxValue(owner._cboPosGeneralTab2, code);
            }
        }

        /// <summary>
        /// Captures a code so that selecting it in the owner's _cboRestaurantTemplate combo can run
        /// as a parameterless action.
        /// </summary>
        private sealed class RestaurantTabSelector
        {
            public string code;
            public PrintCenterWpfSurface owner;

            internal void SelectRestaurantTab()
            {
                ControlFactory.SelectComboBoxValue(owner._cboRestaurantTemplate, code);
            }
        }

        /// <summary>
        /// Holds the controls and callbacks for one row's print configuration; binding provides the
        /// profile key that each handler changes.
        /// </summary>
        private sealed class PrintConfigEditor
        {
            public PrintCenterWpfSurface owner;
            public MatrixRow binding;
            public string title;
            public Action previewHandler;
            public ComboBox tplCombo;
            public Action<string> setTemplate;
            public ComboBox printerCombo;
            public TextBox copiesBox;

            internal void OnPreviewToggled(bool isOn)
            {
                var setter = new ShowPreviewSetter { enabled = isOn };
                // A change made during loading, or on a row without a binding, is ignored; the
                // setter is created first but is not used in that case.
                if (owner._loading || binding == null)
                    return;
                string profileKey = binding.GetProfileKey();
                // The toast text is picked from the new value, and the profile's ShowPreview is
                // set through MutateProfile before the rows are rebuilt.
                owner.MutateProfile(profileKey,
                    string.Concat(setter.enabled ? Messages.MessageTexts.aaJ() : Messages.MessageTexts.aai(), title, Localization2.UiStrings.Mr()),
                    new Action<SettingsService.Printing.PrintConfig>(setter.SetShowPreview), true);
                owner.InitializeRows();
            }

            internal void InvokePreview(object sender, RoutedEventArgs e)
            {
                previewHandler?.Invoke();
            }

            /// <summary>
            /// The selected code is captured in an applier, so setTemplate receives it when
            /// SaveWithToast runs the action.
            /// </summary>
            internal void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
            {
                if (owner._loading)
                    return;
                var applier = new TemplateSelectionApplier { parent = this, selectedCode = ControlFactory.GetComboBoxValue(tplCombo) };
                owner.SaveWithToast(string.Concat(Messages.MessageTexts.aaj(), title, Localization2.UiStrings.Mr()), new Action(applier.ApplyTemplateSelection));
                owner.InitializeRows();
            }

            internal void OnPrinterSelected(object sender, SelectionChangedEventArgs e)
            {
                if (owner._loading)
                    return;
                // Only the printer name in the row's profile is changed; the rows are then rebuilt
                // to show the new state.
                string profileKey = binding.GetProfileKey();
                var setter = new PrinterNameSetter { selectedPrinter = ControlFactory.GetComboBoxValue(printerCombo) };
                owner.MutateProfile(profileKey, string.Concat(Messages.MessageTexts.aaK(), title, Localization2.UiStrings.Mr()),
                    new Action<SettingsService.Printing.PrintConfig>(setter.SetPrinterName), false);
                owner.InitializeRows();
            }

            internal void OnCopiesChanged(object sender, RoutedEventArgs e)
            {
                if (owner._loading)
                    return;
                string profileKey = binding.GetProfileKey();
                string text = (copiesBox.Text ?? string.Empty).Trim();
                int copies;
                // The text is parsed with the invariant culture first and then with the current
                // culture. Text that fails both, including numbers too large for int, shows an
                // error toast and the row is redrawn from the stored config.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out copies)
                    && !int.TryParse(text, out copies))
                {
                    owner._toast.Show(Messages.MessageTexts.aak(), false);
                    owner.RefreshRow(binding);
                    return;
                }
                // Copies are clamped to the range 1 to 20 and the box shows the clamped value: 0
                // becomes 1, 35 becomes 20 and -3 becomes 1.
                copies = Math.Max(1, Math.Min(20, copies));
                copiesBox.Text = copies.ToString(CultureInfo.InvariantCulture);
                // When the clamped value equals the profile's current Copies, nothing is saved and
                // the rows are not rebuilt.
                if (PrintCenterWpfSurface.BuildPrintConfig(profileKey).Copies == copies)
                    return;
                var setter = new CopiesSetter { copies = copies };
                owner.MutateProfile(profileKey, string.Concat(Messages.MessageTexts.aaL(), title, Localization2.UiStrings.Mr()),
                    new Action<SettingsService.Printing.PrintConfig>(setter.SetCopies), false);
                owner.InitializeRows();
            }
        }

        /// <summary>
        /// Captures the preview flag so that SetShowPreview can be passed to MutateProfile as the
        /// config action.
        /// </summary>
        private sealed class ShowPreviewSetter
        {
            public bool enabled;

            internal void SetShowPreview(SettingsService.Printing.PrintConfig config)
            {
                config.ShowPreview = enabled;
            }
        }

        /// <summary>
        /// Captures the selected template code and passes it to the parent's setTemplate when the
        /// save action runs.
        /// </summary>
        private sealed class TemplateSelectionApplier
        {
            public string selectedCode;
            public PrintConfigEditor parent;

            internal void ApplyTemplateSelection()
            {
                parent.setTemplate(selectedCode);
            }
        }

        /// <summary>
        /// Captures the selected printer so that SetPrinterName can be passed to MutateProfile as
        /// the config action.
        /// </summary>
        private sealed class PrinterNameSetter
        {
            public string selectedPrinter;

            internal void SetPrinterName(SettingsService.Printing.PrintConfig config)
            {
                config.PrinterName = selectedPrinter;
            }
        }

        /// <summary>
        /// Captures the clamped copy count so that SetCopies can be passed to MutateProfile as the
        /// config action.
        /// </summary>
        private sealed class CopiesSetter
        {
            public int copies;

            internal void SetCopies(SettingsService.Printing.PrintConfig config)
            {
                config.Copies = copies;
            }
        }

        /// <summary>
        /// Predicate holder that compares a value with the captured clean key using IsSameText.
        /// </summary>
        private sealed class CleanKeyMatcher
        {
            public string clean;

            internal bool MatchesCleanKey(string value)
            {
                return PrintCenterWpfSurface.IsSameText(value, clean);
            }
        }

        /// <summary>
        /// Captures a printer name so that SetPrinterNameValue can be used as a config action.
        /// </summary>
        private sealed class PrinterNameAssigner
        {
            public string printer;

            internal void SetPrinterNameValue(SettingsService.Printing.PrintConfig config)
            {
                config.PrinterName = printer;
            }
        }

        /// <summary>
        /// Captures a preview flag so that SetPreviewFlag can be used as a config action.
        /// </summary>
        private sealed class PreviewFlagSetter
        {
            public bool enabled;

            internal void SetPreviewFlag(SettingsService.Printing.PrintConfig config)
            {
                config.ShowPreview = enabled;
            }
        }

        /// <summary>
        /// Captures a landscape flag so that SetLandscape can be used as a config action.
        /// </summary>
        private sealed class LandscapeSetter
        {
            public bool enabled;

            internal void SetLandscape(SettingsService.Printing.PrintConfig config)
            {
                config.Landscape = enabled;
            }
        }

        private sealed class NumberFieldBinding
        {
            public PrintCenterWpfSurface owner;
            public TextBox local;
            public string caption;
            public Action<SettingsService.Printing.PrintConfig, int> @set;
            public Func<SettingsService.Printing.PrintConfig, int> @get;

            /// <summary>
            /// Validates the text box as a whole number from 0 to 200, with the caption in the
            /// message, and reads and writes the value through the get and set delegates.
            /// </summary>
            internal void ApplyNumericRange(object sender, RoutedEventArgs e)
            {
                owner.ValidateNumberInput(local, 0, 200, string.Concat(Localization2.UiStrings.eVU(), caption), @set, @get);
            }
        }

        /// <summary>
        /// Matches a PrintProfile whose Key equals the captured key according to IsSameText.
        /// </summary>
        private sealed class PkbKeyMatcher
        {
            public string key;

            internal bool MatchesEntryKey(PrintProfile profile)
            {
                return PrintCenterWpfSurface.IsSameText(profile.Key, key);
            }
        }

        /// <summary>
        /// Same comparison as PkbKeyMatcher, also on PrintProfile.Key.
        /// </summary>
        private sealed class KeyEntryMatcher
        {
            public string key;

            internal bool MatchesEntryKeyAlt(PrintProfile profile)
            {
                return PrintCenterWpfSurface.IsSameText(profile.Key, key);
            }
        }

        /// <summary>
        /// Predicate holder that matches a candidate string against the captured value using
        /// IsSameText.
        /// </summary>
        private sealed class InstalledPrinterState
        {
            public string value;

            internal bool MatchesValue(string candidate)
            {
                return PrintCenterWpfSurface.IsSameText(candidate, value);
            }
        }
    }
}
