/*
 * Builds the invoice settings screen as a right-to-left WPF user control with three tabs (posting,
 * events, printing), each made of resettable cards whose toggles, segmented controls, combo boxes
 * and text box write straight to user preferences, repository services or company-level settings.
 * The constructor only lays out the header, permission bar, empty tab control and toast;
 * ReloadSettings fills the tabs and must be called to show any card. Each write the view makes
 * runs through Save, which checks the edit permission, shows a toast and records failures, while
 * UpdateValues raises the shared _loading flag so that programmatic control changes do not save
 * again. The _saving and _loading flags also stop external settings-change and business-type
 * notifications from rebuilding the tabs in the middle of a load or a write.
 */
using CL = RalveDor.Localization.MelroliaLocalizationCatalog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using App;
using Localization2;
using RalveDor.AppClasses.Invoice;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace ItemEditor
{
    internal sealed class InvoiceSettingsView : UserControl
    {
        /// <summary>
        /// Source tag passed with error reports from Save and the user-list load so those entries
        /// can be traced back to this view.
        /// </summary>
        private const string SourceName = "InvoiceSettingsWpfSurface";
        private const string ProGridKey = "InvoicePro.Details";
        private const string PosGridKey = "POS.CartDetails";
        /// <summary>
        /// One toast overlay shared by every card; Save, the message card and the layout-lock
        /// button all report through it.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        /// <summary>
        /// Shared flow panel for the posting tab, kept as a field so the Columns property can
        /// expose it; ReloadSettings detaches and refills it on each rebuild instead of making a
        /// new one.
        /// </summary>
        private readonly ColumnFlowPanel _columns = new ColumnFlowPanel { MaxColumnCount = 2, TwoColumnMinWidth = 760, Gap = 12 };
        /// <summary>
        /// Callback used to open another screen by its id; the constructor swaps a null value for
        /// an empty delegate so the print-settings button never has to test it.
        /// </summary>
        private readonly Action<string> _openScreen;
        /// <summary>
        /// Computed once from the settings-screen permission in the constructor; a permission
        /// change takes effect only when a new view is built.
        /// </summary>
        private readonly bool _canEdit;
        private readonly bool _isEmbedded;
        private readonly TabControl _tabs;
        /// <summary>
        /// True while ReloadSettings or UpdateValues is running; Save and the combo handlers return
        /// early while it is set, so values pushed into controls by code are not written back.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True only for the duration of a write inside Save; the reload paths check it so that a
        /// settings-change notice raised by the write itself does not tear down the tabs mid-save.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Raised by the back button, which exists only when the view is not embedded; the host
        /// decides what closing means.
        /// </summary>
        public event Action CloseRequested;

        /// <summary>
        /// Set after any write succeeds and never cleared, so a host can tell on close whether
        /// anything was stored during the view's lifetime.
        /// </summary>
        public bool SavedAny { get; private set; }
        internal ColumnFlowPanel Columns { get { return _columns; } }

        /// <summary>
        /// Builds a three-row grid (header, optional no-permission bar, tabs) with the toast
        /// spanning all rows, hooks the change notifications, and leaves the tabs empty until
        /// ReloadSettings runs. Passing embedded = true drops the back button, uses a transparent
        /// background and a tighter margin for hosting inside another screen.
        /// </summary>
        public InvoiceSettingsView(Action<string> openScreen, bool embedded = false)
        {
            _openScreen = openScreen ?? delegate { };
            _isEmbedded = embedded;
            PermissionRecord perm = PermissionService.For(UiStrings.SettingsScreenId());
            // A missing permission record is treated the same as no edit right, so every card is
            // built read-only and Save refuses to write.
            _canEdit = perm != null && perm.CanEdit;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = embedded ? System.Windows.Media.Brushes.Transparent : FormKit.SoftBackgroundBrush();
            UseLayoutRounding = true;
            // Row 0 holds the header, row 1 the no-permission bar when it is shown, and the
            // star-sized row 2 the tab control so that it takes the remaining height.
            Grid root = new Grid { Margin = embedded ? new Thickness(2, 2, 2, 6) : new Thickness(14, 10, 14, 8) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            FrameworkElement backButton = null;
            // The header row receives a null back button when embedded, so only a standalone view
            // can raise CloseRequested.
            if (!embedded)
            {
                Button back = FormKit.SecondaryButton(CL.Si("InvoiceSettingsBack"), 90);
                back.Click += OnBackClick;
                backButton = back;
            }

            string businessType = BusinessTypeLabel();
            Grid header = ControlFactory.CreateIconHeaderRow(CL.Si("InvoiceSettingsHint"), CL.Si("InvoiceSettingsTitle"), businessType, backButton);
            Grid.SetRow(header, 0);
            root.Children.Add(header);
            // Row 1 stays empty for users who can edit; its Auto height then collapses to zero.
            if (!_canEdit)
            {
                Border no = FormKit.InfoBar(new TextBlock { Text = CL.Si("InvoiceSettingsNoEditPermission") });
                no.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetRow(no, 1);
                root.Children.Add(no);
            }

            _tabs = new TabControl { Background = System.Windows.Media.Brushes.Transparent, BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(_tabs, 2);
            root.Children.Add(_tabs);
            // The toast is added last and spans all three rows so it draws above the tabs rather
            // than pushing them down.
            Grid.SetRowSpan(_toast.Root, 3);
            root.Children.Add(_toast.Root);

            // Loaded can fire more than once as the control is moved in and out of the visual
            // tree; removing the handler before adding it keeps exactly one subscription to the
            // static event.
            Loaded += delegate { AppEvents.SettingsChanged -= OnExternalSettingsChanged; AppEvents.SettingsChanged += OnExternalSettingsChanged; };
            Unloaded += delegate { AppEvents.SettingsChanged -= OnExternalSettingsChanged; };
            // The business-type registry below is static, so it holds only a weak reference to the
            // view; a view that has been discarded is then not kept alive, and its callback just
            // returns.
            WeakReference<InvoiceSettingsView> weakSelf = new WeakReference<InvoiceSettingsView>(this);
            // The registration key includes the hash code so that two live views register under
            // different keys.
            MelroliaBusinessTypeService.RegisterTypeInvalidator("InvoiceSettingsWpfSurface:" + GetHashCode(), delegate
            {
                InvoiceSettingsView s;
                if (!weakSelf.TryGetTarget(out s)) return;
                Action rebuild = delegate
                {
                    // Rebuilds only once the tabs have been filled by a first ReloadSettings and
                    // no load or save is running, so a notice arriving before the host loads the
                    // view does nothing.
                    if (!s._saving && !s._loading && s._tabs.Items.Count > 0) s.ReloadSettings();
                };
                // The invalidator may be called from any thread; touching controls needs the UI
                // thread, so it runs inline when already there and is queued through the
                // dispatcher otherwise.
                if (s.Dispatcher.CheckAccess()) rebuild();
                else s.Dispatcher.BeginInvoke(rebuild);
            });

            Content = root;
        }

        /// <summary>
        /// Chooses the header suffix from two flags: both visible gives the combined label, POS
        /// only the retail label, prep orders only the restaurant label, and neither the trading
        /// label.
        /// </summary>
        private static string BusinessTypeLabel()
        {
            bool pos = MelroliaBusinessTypeService.IsPosVisible();
            bool prep = MelroliaBusinessTypeService.IsPrepOrdersVisible();
            string suffix = (pos && prep) ? CL.Si("InvoiceSettingsTypeBoth") : (pos ? CL.Si("InvoiceSettingsTypeRetail") : (prep ? CL.Si("InvoiceSettingsTypeRestaurant") : CL.Si("InvoiceSettingsTypeTrading")));
            return CL.Si("InvoiceSettingsBusinessType") + suffix;
        }

        /// <summary>
        /// External notices are ignored while this view is busy, since its own writes can raise
        /// them; otherwise the reload is queued rather than run inline so it happens after the
        /// current handler has finished.
        /// </summary>
        private void OnExternalSettingsChanged(string keyCategory)
        {
            if (_saving || _loading) return;
            Dispatcher.BeginInvoke(new Action(ReloadIfIdle));
        }

        /// <summary>
        /// Checks the flags again because a load or save may have started between queuing and
        /// running.
        /// </summary>
        private void ReloadIfIdle()
        {
            if (_saving || _loading) return;
            ReloadSettings();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Wraps a card body in a tab whose header is a semibold text block with its own padding.
        /// </summary>
        private static TabItem Tab(string header, UIElement content)
        {
            return new TabItem
            {
                Header = new TextBlock { Text = header, FontSize = 12.6, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 4, 8, 4) },
                Content = content
            };
        }

        /// <summary>
        /// Clears and recreates all three tabs from the current stored values and keeps the user on
        /// the same tab where possible. _loading stays set for the whole rebuild so that control
        /// events raised while cards are built are not saved, and the finally block clears it even
        /// if a card throws.
        /// </summary>
        public void ReloadSettings()
        {
            // Remembers the selection; -1 (nothing selected yet, as on the first call) falls back
            // to the first tab.
            int oldIndex = _tabs.SelectedIndex >= 0 ? _tabs.SelectedIndex : 0;
            _loading = true;
            try
            {
                AppCostSettings.LoadEffectivePolicy();
                // A WPF element can have only one logical parent; _columns still sits in the
                // previous posting-tab stack, so it is removed before BuildPostingTab adds it to a
                // new stack, which would otherwise throw.
                Panel cols = _columns.Parent as Panel;
                if (cols != null) cols.Children.Remove(_columns);
                _columns.Children.Clear();
                _tabs.Items.Clear();
                _tabs.Items.Add(Tab(CL.Si("InvoiceSettingsTabPosting"), BuildPostingTab()));
                _tabs.Items.Add(Tab(CL.Si("InvoiceSettingsTabEvents"), BuildEventsTab()));
                string printingLabel = (MelroliaBusinessTypeService.IsPosVisible() ? CL.Si("InvoiceSettingsTabPrintingPos") : CL.Si("InvoiceSettingsTabPrinting"));
                _tabs.Items.Add(Tab(printingLabel, BuildPrintingTab()));
                // Clamps the remembered index into the new tab range; with three tabs, an old
                // index of 2 stays 2 and a stale index of 5 becomes 2.
                _tabs.SelectedIndex = Math.Max(0, Math.Min(_tabs.Items.Count - 1, oldIndex));
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Common path for each write: area names what is being saved and is appended to the
        /// success or failure toast. The write delegate runs only when the view is not loading and
        /// the user can edit; an exception is shown in the toast and reported, and _saving is
        /// cleared in every case.
        /// </summary>
        private void Save(string area, Action write)
        {
            // Returns silently during loads so that values pushed into controls by ReloadSettings
            // or UpdateValues do not turn into writes.
            if (_loading) return;
            // A user without edit rights who still triggers a handler gets a refusal toast and
            // nothing is written.
            if (!_canEdit) { _toast.Show(CL.Si("InvoiceSettingsNoSavePermission"), false); return; }
            _saving = true;
            // SavedAny is set only after write returns normally, so a failing write leaves it as
            // it was.
            try { write(); SavedAny = true; _toast.Show(CL.Si("InvoiceSettingsSavedPrefix") + area, true); }
            catch (Exception ex) { _toast.Show(CL.Si("InvoiceSettingsSaveFailedPrefix") + area, false); MelroliaUiGuard.Report(ex, "حفظ إعدادات الفاتورة", SourceName, CL.Si("InvoiceSettingsSaveFailed") + area + ".", MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
            finally { _saving = false; }
        }

        /// <summary>
        /// Per-user invoice preferences are written through the user-preference service, which
        /// receives the change as a delegate over the settings object.
        /// </summary>
        private static void UpdateUserSettings(Action<AppSettings2> update)
        {
            InvoiceUserPreferenceService.Save(update);
        }

        /// <summary>
        /// Reads the declared default of a settings property, not its current value; the reset
        /// handlers use it to restore factory values. A missing property or default returns
        /// fallback, and an unparsable default such as "yes" also returns fallback through the
        /// FormatException catch.
        /// </summary>
        private static bool GetLegacyBool(string key, bool fallback)
        {
            System.Configuration.SettingsProperty prop = AppSettings2.Default.Properties[key];
            // Properties[key] yields null for an unknown key, which is why the null check comes
            // before DefaultValue is read.
            if (prop == null || prop.DefaultValue == null) return fallback;
            // Invariant culture keeps the conversion independent of the UI language, so a default
            // stored as "True" parses the same everywhere.
            try { return (bool)System.Convert.ChangeType(prop.DefaultValue, typeof(bool), System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return fallback; }
        }

        /// <summary>
        /// Same rule as GetLegacyBool for integers: a default text of "2" gives 2, and a missing or
        /// non-numeric default gives fallback.
        /// </summary>
        private static int GetLegacyInt(string key, int fallback)
        {
            System.Configuration.SettingsProperty prop = AppSettings2.Default.Properties[key];
            if (prop == null || prop.DefaultValue == null) return fallback;
            try { return (int)System.Convert.ChangeType(prop.DefaultValue, typeof(int), System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return fallback; }
        }

        /// <summary>
        /// Returns the declared default converted with invariant culture; there is no parse step,
        /// so only a missing property or default falls back.
        /// </summary>
        private static string GetLegacyString(string key, string fallback)
        {
            System.Configuration.SettingsProperty prop = AppSettings2.Default.Properties[key];
            if (prop == null || prop.DefaultValue == null) return fallback;
            return System.Convert.ToString(prop.DefaultValue, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs update with _loading raised so that any Save reached from the control change
        /// handlers it fires returns early. The previous flag value is restored instead of false,
        /// so nesting inside ReloadSettings keeps the outer load flag set.
        /// </summary>
        private void UpdateValues(Action update)
        {
            bool old = _loading;
            _loading = true;
            try { update(); }
            finally { _loading = old; }
        }

        /// <summary>
        /// Gives the card a 12-unit bottom margin before adding it; used where two cards share one
        /// stacked column.
        /// </summary>
        private static void AddCard(StackPanel panel, UIElement card)
        {
            FrameworkElement element = card as FrameworkElement;
            if (element != null) element.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(card);
        }

        /// <summary>
        /// Fills the shared _columns panel with four cards (invoice rows, post-save actions,
        /// drafts, welcome message) and wraps it in a scroll viewer. ReloadSettings must have
        /// detached _columns from its old parent before this runs.
        /// </summary>
        private UIElement BuildPostingTab()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(2, 2, 2, 12) };
            // Clears again here, so calling the builder on its own still starts from an empty
            // panel.
            _columns.Children.Clear();
            _columns.Children.Add(BuildRowsCard());
            _columns.Children.Add(BuildPostActionsCard());
            _columns.Children.Add(BuildDraftsCard());
            _columns.Children.Add(BuildMessageCard());
            stack.Children.Add(_columns);
            return ControlFactory.WrapInScrollViewer(stack);
        }

        /// <summary>
        /// Three per-user toggles that each save on change. The ToggleButton locals are filled
        /// through out parameters while rows are built and captured by the reset delegate, which
        /// writes the declared defaults and then moves the toggles to match.
        /// </summary>
        private UIElement BuildRowsCard()
        {
            ToggleButton qty = null, back = null, prev = null;
            StackPanel data = new StackPanel();
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvFocusQtyAfterItem"), CL.Si("InvoiceSettingsInvFocusQtyAfterItemHint"), AppSettings2.Default.InvFocusQtyAfterItem, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegInvoiceData"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvFocusQtyAfterItem = on; }); }); }, out qty, AppearanceLayout.User, _canEdit, true, null));
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvBackToItemAfterQty"), CL.Si("InvoiceSettingsInvBackToItemAfterQtyHint"), AppSettings2.Default.InvBackToItemAfterQty, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegInvoiceData"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvBackToItemAfterQty = on; }); }); }, out back, AppearanceLayout.User, _canEdit, true, null));
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsShowPrevBalanceInInvoice"), CL.Si("InvoiceSettingsShowPrevBalanceInInvoiceHint"), AppSettings2.Default.ShowPrevBalanceInInvoice, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegInvoiceData"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.ShowPrevBalanceInInvoice = on; }); }); }, out prev, AppearanceLayout.User, _canEdit, false, null));
            // Reset order matters: Save writes the defaults first, then UpdateValues sets
            // IsChecked under _loading so the toggle handlers do not save each value a second
            // time.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconInvoiceData"), CL.Si("InvoiceSettingsSegInvoiceData"), CL.Si("InvoiceSettingsSegInvoiceDataHint"), data, delegate
            {
                // Fallbacks apply only when the settings property has no declared default: true,
                // true and false for the three toggles.
                bool defQty = GetLegacyBool("InvFocusQtyAfterItem", true);
                bool defBack = GetLegacyBool("InvBackToItemAfterQty", true);
                bool defPrev = GetLegacyBool("ShowPrevBalanceInInvoice", false);
                Save(CL.Si("InvoiceSettingsSegInvoiceData"), delegate
                {
                    UpdateUserSettings(delegate(AppSettings2 s)
                    {
                        s.InvFocusQtyAfterItem = defQty;
                        s.InvBackToItemAfterQty = defBack;
                        s.ShowPrevBalanceInInvoice = defPrev;
                    });
                });
                // The toggle handles are only assigned once CreateSettingRowWithToggle returns,
                // which happens before any reset click can run.
                UpdateValues(delegate { qty.IsChecked = defQty; back.IsChecked = defBack; prev.IsChecked = defPrev; });
            }, _canEdit);
        }

        /// <summary>
        /// Post-save actions: three per-user toggles plus a four-way segmented choice of where
        /// focus goes after an invoice is saved, stored as the FocusTarget integer.
        /// </summary>
        private UIElement BuildPostActionsCard()
        {
            ToggleButton autoPrint = null, clear = null, shareWa = null;
            StackPanel data = new StackPanel();
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvPrintChecked"), CL.Si("InvoiceSettingsInvPrintCheckedHint"), AppSettings2.Default.InvPrintChecked, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegPostActions"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvPrintChecked = on; }); }); }, out autoPrint, AppearanceLayout.User, _canEdit, true, null));
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvClearAccountAfterSave"), CL.Si("InvoiceSettingsInvClearAccountAfterSaveHint"), AppSettings2.Default.InvClearAccountAfterSave, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegPostActions"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvClearAccountAfterSave = on; }); }); }, out clear, AppearanceLayout.User, _canEdit, true, null));
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvShareWhatsAppChecked"), CL.Si("InvoiceSettingsInvShareWhatsAppCheckedHint"), AppSettings2.Default.InvShareWhatsAppChecked, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegPostActions"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvShareWhatsAppChecked = on; }); }); }, out shareWa, AppearanceLayout.User, _canEdit, true, null));

            // A stored value outside the enum would match no segment, so it is normalized first;
            // for example a stored 9 shows as GridBarcode (2).
            int savedFocus = NormalizeFocusTarget(AppSettings2.Default.InvFocusAfterSaveTarget);
            Action<string> setFocusSeg = null;
            // Segment values are the enum integers as invariant strings ("0" to "3"); the change
            // handler parses the chosen value back to an int and saves that number.
            FrameworkElement focusSeg = ControlFactory.CreateSegmentedControl((IList<KeyValuePair<string, string>>)new[]
            {
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFocusAccountLookup"), ((int)FocusTarget.AccountLookup).ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFocusReceiptNo"), ((int)FocusTarget.ReceiptNo).ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFocusGridBarcode"), ((int)FocusTarget.GridBarcode).ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFocusGridItems"), ((int)FocusTarget.GridItems).ToString(CultureInfo.InvariantCulture))
            }, savedFocus.ToString(CultureInfo.InvariantCulture), delegate(string value) { int parsed = int.Parse(value, CultureInfo.InvariantCulture); Save(CL.Si("InvoiceSettingsSegPostActions"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvFocusAfterSaveTarget = parsed; }); }); }, out setFocusSeg, _canEdit);
            data.Children.Add(ControlFactory.CreateSettingRow(CL.Si("InvoiceSettingsInvFocusAfterSaveTarget"), CL.Si("InvoiceSettingsInvFocusAfterSaveTargetHint"), focusSeg, AppearanceLayout.User, false, null));

            // Reset reads the three declared toggle defaults and the declared focus default, then
            // writes all four in a single Save.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconPostActions"), CL.Si("InvoiceSettingsSegPostActions"), CL.Si("InvoiceSettingsSegPostActionsHint"), data, delegate
            {
                bool defPrint = GetLegacyBool("InvPrintChecked", false);
                bool defClear = GetLegacyBool("InvClearAccountAfterSave", false);
                bool defShareWa = GetLegacyBool("InvShareWhatsAppChecked", false);
                // With no declared default the focus falls back to GridBarcode; an undefined
                // declared value is normalized the same way.
                int defFocus = NormalizeFocusTarget(GetLegacyInt("InvFocusAfterSaveTarget", (int)FocusTarget.GridBarcode));
                Save(CL.Si("InvoiceSettingsSegPostActions"), delegate
                {
                    UpdateUserSettings(delegate(AppSettings2 s)
                    {
                        s.InvPrintChecked = defPrint;
                        s.InvClearAccountAfterSave = defClear;
                        s.InvShareWhatsAppChecked = defShareWa;
                        s.InvFocusAfterSaveTarget = defFocus;
                    });
                });
                UpdateValues(delegate
                {
                    autoPrint.IsChecked = defPrint;
                    clear.IsChecked = defClear;
                    shareWa.IsChecked = defShareWa;
                    // setFocusSeg is assigned by CreateSegmentedControl; the null check keeps the
                    // reset working if no setter was returned.
                    if (setFocusSeg != null) setFocusSeg(defFocus.ToString(CultureInfo.InvariantCulture));
                });
            }, _canEdit);
        }

        /// <summary>
        /// Maps any integer that is not a defined FocusTarget member to GridBarcode and passes
        /// defined values through; -1 becomes 2, 3 stays 3.
        /// </summary>
        private static int NormalizeFocusTarget(int value)
        {
            if (!Enum.IsDefined(typeof(FocusTarget), value)) return (int)FocusTarget.GridBarcode;
            return value;
        }

        /// <summary>
        /// Two draft options that exclude each other: enabling auto-delete of an existing draft
        /// forces silent restore off and disables its toggle, and disabling auto-delete only
        /// re-enables it.
        /// </summary>
        private UIElement BuildDraftsCard()
        {
            ToggleButton restore = null, autoDelete = null;
            StackPanel data = new StackPanel();
            // The restore toggle starts disabled when auto-delete is already stored as on, as well
            // as when the user cannot edit.
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvRestoreDraftSilently"), CL.Si("InvoiceSettingsInvRestoreDraftSilentlyHint"), AppSettings2.Default.InvRestoreDraftSilently, delegate(bool on) { Save(CL.Si("InvoiceSettingsSegDrafts"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvRestoreDraftSilently = on; }); }); }, out restore, AppearanceLayout.User, _canEdit && !AppSettings2.Default.InvAutoDeleteDraftIfExists, true, null));
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInvAutoDeleteDraftIfExists"), CL.Si("InvoiceSettingsInvAutoDeleteDraftIfExistsHint"), AppSettings2.Default.InvAutoDeleteDraftIfExists, delegate(bool on)
            {
                // Turning auto-delete on writes both flags in one Save, then unticks and disables
                // restore under _loading so the untick does not save a third time.
                if (on)
                {
                    Save(CL.Si("InvoiceSettingsSegDrafts"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvAutoDeleteDraftIfExists = true; s.InvRestoreDraftSilently = false; }); });
                    UpdateValues(delegate { restore.IsChecked = false; restore.IsEnabled = false; });
                    return;
                }
                Save(CL.Si("InvoiceSettingsSegDrafts"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.InvAutoDeleteDraftIfExists = false; }); });
                // Turning auto-delete off leaves restore unticked but clickable again, and only
                // for users with edit rights.
                restore.IsEnabled = _canEdit;
            }, out autoDelete, AppearanceLayout.User, _canEdit, false, null));
            // Reset applies the same rule to the declared defaults, so restore can never end up
            // stored as on while auto-delete is on.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconDrafts"), CL.Si("InvoiceSettingsSegDrafts"), CL.Si("InvoiceSettingsSegDraftsHint"), data, delegate
            {
                bool defRestore = GetLegacyBool("InvRestoreDraftSilently", false);
                bool defAutoDelete = GetLegacyBool("InvAutoDeleteDraftIfExists", false);
                Save(CL.Si("InvoiceSettingsSegDrafts"), delegate
                {
                    UpdateUserSettings(delegate(AppSettings2 s)
                    {
                        s.InvAutoDeleteDraftIfExists = defAutoDelete;
                        // With both defaults true, auto-delete becomes true and restore false;
                        // with restore true and auto-delete false, restore stays true.
                        s.InvRestoreDraftSilently = defRestore && !defAutoDelete;
                    });
                });
                UpdateValues(delegate
                {
                    autoDelete.IsChecked = defAutoDelete;
                    restore.IsChecked = defRestore && !defAutoDelete;
                    restore.IsEnabled = _canEdit && !defAutoDelete;
                });
            }, _canEdit);
        }

        /// <summary>
        /// Edits one multi-line default message text. It saves when the box loses focus and when
        /// the action-bar button is pressed, and writes only when the trimmed text differs from the
        /// trimmed stored value.
        /// </summary>
        private UIElement BuildMessageCard()
        {
            StackPanel data = new StackPanel();
            FrameworkElement boxArea = FormKit.MultiField(CL.Si("InvoiceSettingsDefultMsgTarheeb"), out TextBox box, 58);
            box.IsReadOnly = !_canEdit;
            box.Text = AppSettings2.Default.DefultMsgTarheeb ?? string.Empty;
            // confirmUnchanged is true only for the explicit button, so leaving the box without
            // edits stays quiet while pressing save on unchanged text shows a toast.
            Action<bool> saveText = delegate(bool confirmUnchanged)
            {
                string value = (box.Text ?? string.Empty).Trim();
                // Ordinal comparison after trimming both sides, so "Hello " against a stored
                // "Hello" counts as unchanged and nothing is written.
                if (string.Equals(value, (AppSettings2.Default.DefultMsgTarheeb ?? string.Empty).Trim(), StringComparison.Ordinal))
                {
                    if (confirmUnchanged) _toast.Show(CL.Si("InvoiceSettingsMessageUnchanged"), true);
                    return;
                }
                Save(CL.Si("InvoiceSettingsSegMessage"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.DefultMsgTarheeb = value; }); });
            };
            // Saving on LostFocus means clicking elsewhere commits the edit; Save still refuses
            // when the user lacks edit rights even though the box is also read-only then.
            box.LostFocus += delegate { saveText(false); };
            data.Children.Add(boxArea);
            // The sticky bar gets the edit flag so its button follows the same permission as the
            // box.
            data.Children.Add(ControlFactory.CreateStickyActionBar(CL.Si("InvoiceSettingsSaveText"), CL.Si("InvoiceSettingsSaveTextHint"), () => saveText(true), null, null, _canEdit));
            return ControlFactory.CreateResettableCard(CL.Si("InalgP3"), CL.Si("InvoiceSettingsSegMessage"), CL.Si("InvoiceSettingsSegMessageHint"), data, delegate
            {
                // A missing declared default becomes an empty string, and the extra null coalesce
                // keeps the text box from receiving null.
                string def = GetLegacyString("DefultMsgTarheeb", string.Empty) ?? string.Empty;
                Save(CL.Si("InvoiceSettingsSegMessage"), delegate { UpdateUserSettings(delegate(AppSettings2 s) { s.DefultMsgTarheeb = def; }); });
                // Setting box.Text does not save by itself; a later LostFocus compares against the
                // value just stored and finds no change.
                UpdateValues(delegate { box.Text = def; });
            }, _canEdit);
        }

        /// <summary>
        /// The events tab is two columns: the first stacks the totals card above the layout-lock
        /// card, and the second holds the per-field visibility card.
        /// </summary>
        private UIElement BuildEventsTab()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(2, 2, 2, 12) };
            // Unlike the posting tab, this tab builds its own flow panel each time, so
            // ReloadSettings has nothing to detach.
            ColumnFlowPanel cols = new ColumnFlowPanel { MaxColumnCount = 2, TwoColumnMinWidth = 760, Gap = 12 };
            StackPanel first = new StackPanel();
            // Only the totals card gets AddCard's bottom margin, leaving space before the lock
            // card beneath it.
            AddCard(first, BuildTotalsCard());
            first.Children.Add(BuildPosLockCard());
            cols.Children.Add(first);
            cols.Children.Add(BuildSegmentsCard());
            stack.Children.Add(cols);
            return ControlFactory.WrapInScrollViewer(stack);
        }

        /// <summary>
        /// Edits three totals-window settings kept by the payment settings repository (level,
        /// unified surface, touch input) and shows a hint whose text follows the current level and
        /// unified choice. The level and unified controls re-read each other's stored value after
        /// every write so both show what the repository holds.
        /// </summary>
        private UIElement BuildTotalsCard()
        {
            StackPanel data = new StackPanel();
            // The enum level is shown as its integer string, which must equal one of the segment
            // values below for a segment to be selected.
            int currentLevel = (int)MelroliaInvoicePaymentSettingsRepository.GetTotalsLevel();
            bool currentUnified = MelroliaInvoicePaymentSettingsRepository.GetUseUnifiedSurface();

            Action<string> setLevelSeg = null;
            ToggleButton unified = null;
            ToggleButton touch = null;

            TextBlock syncHintText = new TextBlock { FontSize = 11.4, Foreground = FormKit.TextBrush(), TextWrapping = System.Windows.TextWrapping.Wrap };
            Border syncHint = new Border
            {
                Background = FormKit.SoftInfoBrush(), BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 6), Child = syncHintText
            };

            // Chooses the hint text: a non-blank override message wins, then a level of 3 selects
            // the small-window note, then the unified flag picks between the two remaining texts.
            Action<int, bool, string> syncHint_update = delegate(int level, bool uni, string overrideMsg)
            {
                if (!string.IsNullOrWhiteSpace(overrideMsg)) { syncHintText.Text = overrideMsg; return; }
                // The level test comes before the unified flag, so with level 3 the unified choice
                // does not change the hint.
                if (level == 3)
                    syncHintText.Text = CL.Si("InvoiceSettingsTotalsSegSmallNote");
                else if (uni)
                    syncHintText.Text = CL.Si("InvoiceSettingsTotalsSegOtherUses");
                else
                    syncHintText.Text = CL.Si("InvoiceSettingsTotalsSegOtherLegacy");
            };

            // Each segment value is an integer string supplied by UiStrings; the handler parses it
            // with int.Parse and casts the number to the totals-level enum before saving.
            FrameworkElement levelSeg = ControlFactory.CreateSegmentedControl((IList<KeyValuePair<string, string>>)new[]
            {
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsTotalsSegPopup"), UiStrings.FlagOnValue()),
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsTotalsSegSmallWindow"), UiStrings.DefaultTotalsLevelValue()),
                new KeyValuePair<string,string>(CL.Si("InvoiceSettingsTotalsSegDock"), UiStrings.ThirdTotalsLevelValue())
            }, currentLevel.ToString(CultureInfo.InvariantCulture), delegate(string value) {
                int parsed = int.Parse(value, CultureInfo.InvariantCulture);
                Save(CL.Si("InvoiceSettingsSegTotals"), delegate { MelroliaInvoicePaymentSettingsRepository.SetTotalsLevel((MelroliaInvoiceTotalsLevel)parsed); });
                // The unified flag is read back after the level write instead of being assumed,
                // and pushed into the toggle under _loading so that toggle does not save again.
                bool nowUnified = MelroliaInvoicePaymentSettingsRepository.GetUseUnifiedSurface();
                if (unified != null) UpdateValues(delegate { unified.IsChecked = nowUnified; });
                syncHint_update(parsed, nowUnified, null);
            }, out setLevelSeg, _canEdit);

            data.Children.Add(ControlFactory.CreateSettingRow(CL.Si("InvoiceSettingsTotalsWindowLevel"), CL.Si("InvoiceSettingsTotalsWindowLevelHint"), levelSeg, AppearanceLayout.User, true, null));

            // The toggle handler saves the unified flag, then reads the level back and moves the
            // segmented control to it, so the two controls stay in step with what was stored.
            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsTotalsUnifiedSurface"), CL.Si("InvoiceSettingsTotalsUnifiedSurfaceHint"), currentUnified, delegate(bool on) {
                Save(CL.Si("InvoiceSettingsSegTotals"), delegate { MelroliaInvoicePaymentSettingsRepository.SetUseUnifiedSurface(on); });
                // The read happens even when Save refused or failed, so the controls fall back to
                // the stored level in that case too.
                int level = (int)MelroliaInvoicePaymentSettingsRepository.GetTotalsLevel();
                if (setLevelSeg != null) setLevelSeg(level.ToString(CultureInfo.InvariantCulture));
                syncHint_update(level, on, null);
            }, out unified, AppearanceLayout.User, _canEdit, true, null));

            data.Children.Add(syncHint);

            // Sets the first hint text from the values read when the card was built, before any
            // change handler has run.
            syncHint_update(currentLevel, currentUnified, null);

            data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsTotalsTouchMode"), CL.Si("InvoiceSettingsTotalsTouchModeHint"), MelroliaInvoicePaymentSettingsRepository.GetTouchInputMode(), delegate(bool on) {
                Save(CL.Si("InvoiceSettingsSegTotals"), delegate { MelroliaInvoicePaymentSettingsRepository.SetTouchInputMode(on); });
            }, out touch, AppearanceLayout.User, _canEdit, false, null));

            // Moves the three controls to the reset values; it is run through UpdateValues so none
            // of their handlers write.
            Action refreshControls = delegate
            {
                if (setLevelSeg != null) setLevelSeg(UiStrings.DefaultTotalsLevelValue());
                unified.IsChecked = true;
                touch.IsChecked = false;
            };

            // Reset writes the three defaults in one Save, refreshes the controls, then sets the
            // hint directly from level 2 with unified on.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconTotals"), CL.Si("InvoiceSettingsTotalsSectionTitle"), CL.Si("InvoiceSettingsTotalsSectionHint"), data, delegate
            {
                Save(CL.Si("InvoiceSettingsSegTotals"), delegate
                {
                    MelroliaInvoicePaymentSettingsRepository.SetTotalsLevel(MelroliaInvoiceTotalsLevel.CurrentTotalsPopup);
                    MelroliaInvoicePaymentSettingsRepository.SetUseUnifiedSurface(true);
                    MelroliaInvoicePaymentSettingsRepository.SetTouchInputMode(false);
                });
                UpdateValues(refreshControls);
                syncHint_update(2, true, null);
            }, _canEdit);
        }

        /// <summary>
        /// Lists every invoice field with a three-way mode (auto, always hidden, always shown),
        /// grouped under section headings, and stores each change through the field visibility
        /// service. The setters list collects each segmented control's setter so the reset can move
        /// them all back to auto.
        /// </summary>
        private UIElement BuildSegmentsCard()
        {
            // Holds pairs of field key and segment setter in the order fields are listed.
            var setters = new List<KeyValuePair<string, Action<string>>>();
            StackPanel data = new StackPanel();
            data.Children.Add(ControlFactory.CreateHintText(CL.Si("InvoiceSettingsFieldsInvoiceHeader")));
            string lastSegment = null;
            foreach (InvoiceFieldDescriptor field in InvoiceFieldVisibilityService.AllFields())
            {
                // A heading is added whenever the section differs from the previous field's, so
                // fields must come grouped by section for each section to get one heading.
                if (!string.Equals(lastSegment, field.Section, StringComparison.Ordinal))
                {
                    lastSegment = field.Section;
                    data.Children.Add(ControlFactory.CreateSectionHeading(lastSegment));
                }
                // Key and title are copied into locals because the change handler and the toast
                // text need them after the loop has moved on.
                string key = field.Key;
                string title = field.Title;
                Action<string> setter;
                FrameworkElement seg = ControlFactory.CreateSegmentedControl((IList<KeyValuePair<string, string>>)new[]
                {
                    new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFieldModeAuto"), ((int)InvoiceFieldVisibilityMode.Auto).ToString(CultureInfo.InvariantCulture)),
                    new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFieldModeHidden"), ((int)InvoiceFieldVisibilityMode.AlwaysHide).ToString(CultureInfo.InvariantCulture)),
                    new KeyValuePair<string,string>(CL.Si("InvoiceSettingsFieldModeShown"), ((int)InvoiceFieldVisibilityMode.AlwaysShow).ToString(CultureInfo.InvariantCulture))
                }, ((int)InvoiceFieldVisibilityService.GetMode(field.Key)).ToString(CultureInfo.InvariantCulture), delegate(string value) {
                    InvoiceFieldVisibilityMode mode = (InvoiceFieldVisibilityMode)int.Parse(value, CultureInfo.InvariantCulture);
                    Save(CL.Si("InvoiceSettingsSegFieldsPrefix") + title + CL.Si("InvoiceSettingsSuffixCloseParen"), delegate { InvoiceFieldVisibilityService.SetMode(key, mode); });
                }, out setter, _canEdit);
                // The setter may be null; the reset loop checks for that before using it.
                setters.Add(new KeyValuePair<string, Action<string>>(key, setter));
                // The row hint joins the auto rule and hidden-value note with a separator and
                // trims the result, so empty parts leave no stray spaces at the ends.
                data.Children.Add(ControlFactory.CreateSettingRow(field.Title, (field.AutoRule + CL.Si("InvoiceSettingsFieldHiddenNoteSep") + field.HiddenValueNote).Trim(), seg, AppearanceLayout.User, true, null));
            }
            // Reset sets every listed field to auto inside a single Save, so one success or
            // failure toast covers all of them.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconFields"), CL.Si("InvoiceSettingsFieldsCardTitle"), CL.Si("InvoiceSettingsFieldsCardHint"), data, delegate
            {
                string autoValue = ((int)InvoiceFieldVisibilityMode.Auto).ToString(CultureInfo.InvariantCulture);
                Save(CL.Si("InvoiceSettingsSegFields"), delegate
                {
                    foreach (KeyValuePair<string, Action<string>> pair in setters)
                        InvoiceFieldVisibilityService.SetMode(pair.Key, InvoiceFieldVisibilityMode.Auto);
                });
                UpdateValues(delegate
                {
                    // Segment setters run under _loading, so moving each control back to auto does
                    // not trigger a per-field save.
                    foreach (KeyValuePair<string, Action<string>> pair in setters)
                        if (pair.Value != null) pair.Value(autoValue);
                });
            }, _canEdit);
        }

        /// <summary>
        /// Shows when the stored grid layouts were saved and offers a button to save the layouts of
        /// all open grids and a reset that clears them. With POS visible it covers both the invoice
        /// grid and the POS cart grid; otherwise only the invoice grid.
        /// </summary>
        private UIElement BuildPosLockCard()
        {
            bool posVisible = MelroliaBusinessTypeService.IsPosVisible();
            StackPanel data = new StackPanel();
            data.Children.Add(ControlFactory.CreateHintText(posVisible ? CL.Si("InvoiceSettingsPosLockHintPos") : CL.Si("InvoiceSettingsPosLockHintPurchase")));
            TextBlock status = new TextBlock { FontSize = 12, Foreground = FormKit.TextBrush(), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            data.Children.Add(status);
            // The status text is rebuilt from the layout store after every lock and reset so it
            // shows the latest save time or the not-saved text.
            Action refresh = delegate
            {
                status.Text = posVisible
                    ? LayoutStatus(CL.Si("InvoiceSettingsLayoutInvoicePro"), ProGridKey) + Environment.NewLine + LayoutStatus(CL.Si("InvoiceSettingsLayoutPos"), PosGridKey)
                    : LayoutStatus(CL.Si("InvoiceSettingsLayoutInvoicePro"), ProGridKey);
            };
            refresh();

            Button lockButton = FormKit.SecondaryButton(CL.Si("InvoiceSettingsPosLockButton"), 250);
            lockButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            lockButton.IsEnabled = _canEdit;
            // saved is assigned inside the Save delegate, so it stays 0 when Save refuses, returns
            // early or throws.
            lockButton.Click += delegate
            {
                int saved = 0;
                Save(CL.Si("InvoiceSettingsSegPosLock"), delegate { saved = MelroliaGridLayoutStore.SaveAllOpenOwners(); });
                // A zero count with edit rights shows a warning toast; without edit rights Save
                // has already shown its refusal toast, so a second one is skipped.
                if (saved == 0 && _canEdit) _toast.Show(CL.Si("InvoiceSettingsPosLockToast"), false);
                refresh();
            };
            data.Children.Add(lockButton);
            // The lock card's title, hint and confirmation text switch on POS visibility read once
            // when the card is built.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconPosLock"), posVisible ? CL.Si("InvoiceSettingsPosLockTitlePos") : CL.Si("InvoiceSettingsPosLockTitle"), CL.Si("InvoiceSettingsPosLockCardHint"), data, delegate
            {
                // Reset asks for confirmation first; any answer other than Yes, including closing
                // the box, leaves the layouts untouched.
                if (System.Windows.MessageBox.Show(posVisible
                    ? CL.Si("InvoiceSettingsPosLockConfirmPos")
                    : CL.Si("InvoiceSettingsPosLockConfirmPurchase"), CL.Si("InvoiceSettingsPosLockConfirmTitle"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    return;
                Save(CL.Si("InvoiceSettingsSegPosLock"), delegate
                {
                    // Clears the stored invoice layout, the POS layout when POS is visible, and
                    // then the layouts of all open owners, all inside one Save.
                    MelroliaGridLayoutStore.Reset(ProGridKey);
                    if (posVisible) MelroliaGridLayoutStore.Reset(PosGridKey);
                    MelroliaGridLayoutStore.ResetAllOpenOwners();
                });
                refresh();
            }, _canEdit);
        }

        /// <summary>
        /// Formats one status line: the label plus either the not-saved text or the saved time in
        /// the UiStrings layout format using invariant culture, followed by the closing parenthesis
        /// text.
        /// </summary>
        private static string LayoutStatus(string label, string gridKey)
        {
            DateTime savedAt;
            // savedAt is only used when HasStoredLayout returns true.
            if (!MelroliaGridLayoutStore.HasStoredLayout(gridKey, out savedAt))
                return label + CL.Si("InvoiceSettingsLayoutNotSaved");
            return label + CL.Si("InvoiceSettingsLayoutSavedAt") + savedAt.ToString(UiStrings.LayoutDateFormat(), CultureInfo.InvariantCulture) + CL.Si("InvoiceSettingsParenClose");
        }

        /// <summary>
        /// The printing tab shows the shift-policy card only when POS is visible, followed by the
        /// printing card in every case.
        /// </summary>
        private UIElement BuildPrintingTab()
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(2, 2, 2, 12) };
            ColumnFlowPanel cols = new ColumnFlowPanel { MaxColumnCount = 2, TwoColumnMinWidth = 760, Gap = 12 };
            // The check runs on each rebuild, so a business-type change followed by a reload adds
            // or removes the shift card.
            if (MelroliaBusinessTypeService.IsPosVisible())
                cols.Children.Add(BuildShiftPolicyCard());
            cols.Children.Add(BuildPrintingCard());
            stack.Children.Add(cols);
            return ControlFactory.WrapInScrollViewer(stack);
        }

        /// <summary>
        /// Edits the global shift mode and a per-user shift override. The user list is read from
        /// the database, with the current user as the only entry if that read yields nothing, and
        /// picking a user loads that user's override into the second combo.
        /// </summary>
        private UIElement BuildShiftPolicyCard()
        {
            ComboBox modeCombo, userCombo, overrideCombo;
            StackPanel data = new StackPanel();
            data.Children.Add(ControlFactory.CreateHintText(CL.Si("InvoiceSettingsShiftHint")));
            data.Children.Add(FormKit.ComboField(CL.Si("InvoiceSettingsShiftMode"), out modeCombo));
            modeCombo.MinWidth = 220;
            // Empty display and value paths leave item text and values to the ComboBoxItems built
            // by ControlFactory, which GetComboBoxValue and SelectComboBoxValue read.
            modeCombo.DisplayMemberPath = string.Empty;
            modeCombo.SelectedValuePath = string.Empty;
            modeCombo.IsEnabled = _canEdit;
            modeCombo.Items.Add(ControlFactory.CreateComboBoxItem(CL.Si("InvoiceSettingsShiftModeFirst"), UiStrings.DefaultShiftMode()));
            modeCombo.Items.Add(ControlFactory.CreateComboBoxItem(CL.Si("InvoiceSettingsShiftModeSecond"), UiStrings.ShiftModeSecondValue()));
            modeCombo.Items.Add(ControlFactory.CreateComboBoxItem(CL.Si("InvoiceSettingsShiftModeThird"), UiStrings.ShiftModeThirdValue()));
            // The stored mode is selected before the SelectionChanged handler is attached, so this
            // initial selection is not saved.
            ControlFactory.SelectComboBoxValue(modeCombo, InvoiceProShiftPolicyService.GetGlobalShiftMode());
            // The _loading check keeps the reset's programmatic reselection from saving a second
            // time.
            modeCombo.SelectionChanged += delegate
            {
                if (_loading) return;
                string selected = ControlFactory.GetComboBoxValue(modeCombo);
                Save(CL.Si("InvoiceSettingsSegShift"), delegate { InvoiceProShiftPolicyService.SetGlobalShiftMode(selected, null); });
            };

            data.Children.Add(ControlFactory.CreateSectionHeading(CL.Si("InvoiceSettingsShiftUserSection")));
            FrameworkElement userField = FormKit.ComboField(CL.Si("InvoiceSettingsShiftUser"), out userCombo);
            FrameworkElement overrideField = FormKit.ComboField(CL.Si("InvoiceSettingsShiftOverride"), out overrideCombo);
            userCombo.MinWidth = 185;
            overrideCombo.MinWidth = 185;
            userCombo.DisplayMemberPath = string.Empty;
            userCombo.SelectedValuePath = string.Empty;
            overrideCombo.DisplayMemberPath = string.Empty;
            overrideCombo.SelectedValuePath = string.Empty;
            userCombo.IsEnabled = _canEdit;
            overrideCombo.IsEnabled = _canEdit;
            overrideCombo.Items.Add(ControlFactory.CreateComboBoxItem(CL.Si("InvoiceSettingsShiftOverrideFirst"), UiStrings.DefaultOverrideValue()));
            overrideCombo.Items.Add(ControlFactory.CreateComboBoxItem(CL.Si("InvoiceSettingsShiftOverrideSecond"), UiStrings.OverrideSecondValue()));
            overrideCombo.Items.Add(ControlFactory.CreateComboBoxItem(CL.Si("InvoiceSettingsShiftOverrideThird"), UiStrings.OverrideThirdValue()));

            // A failed user query is logged and leaves the combo empty, which the current-user
            // fallback below then covers.
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    DataTable users = db.GetData(UiStrings.UsersQuery(), null);
                    if (users != null)
                    {
                        foreach (DataRow row in users.Rows)
                        {
                            int id = Convert.ToInt32(row[UiStrings.UserIdColumn()]);
                            string name = Convert.ToString(row[UiStrings.UserNameColumn()] ?? string.Empty).Trim();
                            string fullName = users.Columns.Contains(UiStrings.FullNameColumn()) ? Convert.ToString(row[UiStrings.FullNameColumn()] ?? string.Empty).Trim() : string.Empty;
                            // User id 1 gets the admin prefix around its user name, or the admin
                            // name text when the user name is blank; other users show the full
                            // name with the user name in brackets, or just the user name when the
                            // full name is blank or equals it ignoring case (full name "CASHIER"
                            // and user name "cashier" give "cashier").
                            string label = id == 1
                                ? CL.Si("InvoiceSettingsShiftAdminPrefix") + (string.IsNullOrWhiteSpace(name) ? CL.Si("InvoiceSettingsShiftAdminName") : name) + CL.Si("InvoiceSettingsParenClose")
                                : (string.IsNullOrWhiteSpace(fullName) || string.Equals(fullName, name, StringComparison.OrdinalIgnoreCase) ? name : fullName + CL.Si("InvoiceSettingsParenOpen") + name + CL.Si("InvoiceSettingsParenClose"));
                            userCombo.Items.Add(ControlFactory.CreateComboBoxItem(label, id.ToString(CultureInfo.InvariantCulture)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, CL.Si("InvoiceSettingsShiftUsersLoad"), SourceName, null, CL.Si("InvoiceSettingsShiftUsersLoadFailed"), null, null, null, MelroliaErrorSeverity.Error);
            }

            // The fallback adds the signed-in user only when no rows were loaded and that user has
            // a positive id, so a user can still set their own override.
            if (userCombo.Items.Count == 0 && RalveDor.Auth.CurrentUser != null && RalveDor.Auth.CurrentUser.UserID > 0)
            {
                int currentId = RalveDor.Auth.CurrentUser.UserID;
                string currentName = string.IsNullOrWhiteSpace(RalveDor.Auth.CurrentUser.UserName) ? CL.Si("InvoiceSettingsShiftCurrentUser") : RalveDor.Auth.CurrentUser.UserName;
                userCombo.Items.Add(ControlFactory.CreateComboBoxItem(currentName, currentId.ToString(CultureInfo.InvariantCulture)));
            }

            // Reads the selected user's id and, for a positive id, selects that user's stored
            // override under _loading so the override combo's handler does not write it back.
            Action loadUserOverride = delegate
            {
                int userId;
                if (int.TryParse(ControlFactory.GetComboBoxValue(userCombo), NumberStyles.Integer, CultureInfo.InvariantCulture, out userId) && userId > 0)
                {
                    string current = InvoiceProShiftPolicyService.GetUserOverride(userId);
                    UpdateValues(delegate { ControlFactory.SelectComboBoxValue(overrideCombo, current); });
                }
            };

            // The first user is selected before the SelectionChanged handler is attached, so
            // loadUserOverride is called directly once here.
            if (userCombo.Items.Count > 0)
            {
                userCombo.SelectedIndex = 0;
                loadUserOverride();
            }
            // No _loading check is needed here because this handler only reads and its combo
            // change goes through UpdateValues.
            userCombo.SelectionChanged += delegate { loadUserOverride(); };
            // Saves the override for the selected user; a missing or non-positive user id writes
            // nothing.
            overrideCombo.SelectionChanged += delegate
            {
                if (_loading) return;
                int userId;
                if (int.TryParse(ControlFactory.GetComboBoxValue(userCombo), NumberStyles.Integer, CultureInfo.InvariantCulture, out userId) && userId > 0)
                {
                    string value = ControlFactory.GetComboBoxValue(overrideCombo);
                    // The area text ends with the user id, so the toast names whose override was
                    // saved.
                    Save(CL.Si("InvoiceSettingsShiftOverrideSavedFor") + userId.ToString(), delegate { InvoiceProShiftPolicyService.SetUserOverride(userId, value, null); });
                }
            };
            data.Children.Add(FormKit.FormRow(new FrameworkElement[] { userField, overrideField }));

            // Reset restores the default global mode and, when a valid user is selected, that
            // user's default override; other users' overrides are left as stored.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconShift"), CL.Si("InvoiceSettingsSegShift"), CL.Si("InvoiceSettingsSegShiftHint"), data, delegate
            {
                Save(CL.Si("InvoiceSettingsSegShiftReset"), delegate
                {
                    InvoiceProShiftPolicyService.SetGlobalShiftMode(UiStrings.DefaultShiftMode(), null);
                    int userId;
                    // The user id is read inside the write delegate, so it uses whichever user is
                    // selected at the moment reset is clicked.
                    if (int.TryParse(ControlFactory.GetComboBoxValue(userCombo), NumberStyles.Integer, CultureInfo.InvariantCulture, out userId) && userId > 0)
                        InvoiceProShiftPolicyService.SetUserOverride(userId, UiStrings.DefaultOverrideValue(), null);
                });
                UpdateValues(delegate
                {
                    ControlFactory.SelectComboBoxValue(modeCombo, UiStrings.DefaultShiftMode());
                    ControlFactory.SelectComboBoxValue(overrideCombo, UiStrings.DefaultOverrideValue());
                });
            }, _canEdit);
        }

        /// <summary>
        /// Shows the cost policy, the inventory and prep-order company flags (each only when its
        /// area is visible), and the current print template names, plus a button that opens the
        /// print settings screen. This card has no reset action.
        /// </summary>
        private UIElement BuildPrintingCard()
        {
            StackPanel data = new StackPanel();
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            bool prepVisible = MelroliaBusinessTypeService.IsPrepOrdersVisible();
            bool posVisible = MelroliaBusinessTypeService.IsPosVisible();
            // Prep-order flag editing needs both this screen's edit right and the prep-orders
            // screen's edit right.
            bool canEditPrep = _canEdit && PermissionService.For(UiStrings.PrepOrdersScreenId()).CanEdit;
            if (inventoryVisible)
            {
                // The policy is normalized before comparison, and any supported policy other than
                // weighted-average global shows the same "other" text.
                string policy = AppCostSettings.NormalizeToSupported(AppCostSettings.CurrentPolicy) == AppCostPolicy.WeightedAverageGlobal ? CL.Si("InvoiceSettingsCostPolicyGlobal") : CL.Si("InvoiceSettingsCostPolicyOther");
                data.Children.Add(ControlFactory.CreateLabeledField(CL.Si("InvoiceSettingsCostPolicy"), ReadOnlyValue(policy), 175, null));
                ToggleButton inventoryToggle;
                // Company-level flags are stored through MelroliaSettingsService with the current
                // user id and a note. Per-user invoice preferences go through UpdateUserSettings
                // instead.
                data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsInventoryFlag"), CL.Si("InvoiceSettingsInventoryFlagHint"), MelroliaSettingsService.GetBool(UiStrings.InventoryFlagKey(), false), OnInventoryFlagChanged, out inventoryToggle, AppearanceLayout.Company, _canEdit, true, null));
            }
            if (prepVisible)
            {
                ToggleButton prepToggle;
                // The prep toggle uses canEditPrep, so a user who can edit invoice settings but
                // not prep orders sees it disabled.
                data.Children.Add(ControlFactory.CreateSettingRowWithToggle(CL.Si("InvoiceSettingsPrepOrdersFlag"), CL.Si("InvoiceSettingsPrepOrdersFlagHint"), MelroliaSettingsService.GetBool(UiStrings.PrepOrdersFlagKey(), false), OnPrepOrdersFlagChanged, out prepToggle, AppearanceLayout.Company, canEditPrep, true, null));
            }
            // Template lines are added one per visible area: the invoice template always, then POS
            // and restaurant when their areas are visible.
            string invoiceTemplate = MelroliaPrintTemplateCatalog.GetDisplayName(InvoiceTemplateSettingsService.ReadArabic());
            string templates = CL.Si("InvoiceSettingsTemplateInvoice") + invoiceTemplate;
            if (posVisible)
            {
                string posTemplate = MelroliaPrintTemplateCatalog.GetDisplayName(MelroliaPrintCenterService.GetPosGeneralTemplateCode());
                templates = templates + Environment.NewLine + CL.Si("InvoiceSettingsTemplatePos") + posTemplate;
            }
            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.RestaurantSectorGroup()))
            {
                string restaurantTemplate = MelroliaPrintTemplateCatalog.GetDisplayName(MelroliaPrintCenterService.GetDefaultRestaurantTemplateCode());
                templates = templates + Environment.NewLine + CL.Si("InvoiceSettingsTemplateRestaurant") + restaurantTemplate;
            }
            data.Children.Add(ControlFactory.CreateLabeledField(CL.Si("InvoiceSettingsTemplates"), ReadOnlyValue(templates), 175, null));
            Button openPrint = FormKit.ActionButton(CL.Si("InvoiceSettingsOpenPrintSettings"), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 305);
            openPrint.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            openPrint.Margin = new Thickness(0, 8, 0, 2);
            openPrint.Click += OnOpenPrintSettingsClick;
            data.Children.Add(openPrint);
            string title = inventoryVisible ? CL.Si("InvoiceSettingsPrintingTitleInventory") : CL.Si("InvoiceSettingsPrintingTitle");
            string hint = inventoryVisible ? CL.Si("InvoiceSettingsPrintingHintInventory") : CL.Si("InvoiceSettingsPrintingHint");
            // Passing null as the reset action, together with true for the last argument, gives a
            // card without a reset behaviour.
            return ControlFactory.CreateResettableCard(CL.Si("InvoiceSettingsIconPrinting"), title, hint, data, null, true);
        }

        /// <summary>
        /// Renders text as a read-only, wrapping, bordered field for values shown but not edited
        /// here.
        /// </summary>
        private static UIElement ReadOnlyValue(string text)
        {
            return new Border
            {
                Background = FormKit.ReadOnlyFieldBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Child = new TextBlock { Text = text, Foreground = FormKit.TextBrush(), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11.8 }
            };
        }

        /// <summary>
        /// Writes the inventory flag as the UiStrings on or off value with the current user id and
        /// a note, and the toast text says which way it was switched.
        /// </summary>
        private void OnInventoryFlagChanged(bool on)
        {
            Save(on ? CL.Si("InvoiceSettingsInventoryFlagOn") : CL.Si("InvoiceSettingsInventoryFlagOff"), delegate
            {
                MelroliaSettingsService.Set(UiStrings.InventoryFlagKey(), on ? UiStrings.FlagOnValue() : UiStrings.FlagOffValue(), AppSettings2.Default.CurrentUserID, CL.Si("InvoiceSettingsInventoryFlagNote"));
            });
        }

        private void OnPrepOrdersFlagChanged(bool on)
        {
            Save(on ? CL.Si("InvoiceSettingsPrepOrdersFlagOn") : CL.Si("InvoiceSettingsPrepOrdersFlagOff"), delegate
            {
                MelroliaSettingsService.Set(UiStrings.PrepOrdersFlagKey(), on ? UiStrings.FlagOnValue() : UiStrings.FlagOffValue(), AppSettings2.Default.CurrentUserID, CL.Si("InvoiceSettingsPrepOrdersFlagNote"));
            });
        }

        /// <summary>
        /// Hands the print-settings screen id to the host callback; the view does not open the
        /// screen itself.
        /// </summary>
        private void OnOpenPrintSettingsClick(object sender, RoutedEventArgs e)
        {
            _openScreen(UiStrings.PrintSettingsScreenId());
        }

        /// <summary>
        /// Values are stored as integers in the focus-after-save preference and used as segment
        /// values, so renumbering members would change what stored values mean.
        /// </summary>
        private enum FocusTarget
        {
            AccountLookup = 0,
            ReceiptNo = 1,
            GridBarcode = 2,
            GridItems = 3
        }
    }
}
