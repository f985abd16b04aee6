/*
 * Partial class of a WPF store-transfer entry surface that handles permissions, setup, keyboard
 * shortcuts, loading and resetting documents, choosing the transfer kind, and date/time input.
 * InitializeSurface fills the store and cost-center pickers from the service and lookup cache,
 * restores preferred stores, and only then sets _initialized and clears dirty tracking.
 * LoadDocumentAsync fetches a document off the UI thread and passes it to ApplyDocument, while
 * ResetToNewDocument returns every field to the blank state. Fields such as _kind, _isEditMode,
 * _status and _busy are shared by these paths and gate what ChangeKind and the shortcuts may do.
 */
using RalveDor.AppForms;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Owning host window; used to toggle help and request closing, and null-checked before
        /// each use.
        /// </summary>
        private readonly FrmStoreTransferWpfHost _host;
        /// <summary>
        /// Data access for stores, loading a whole document and item search; LoadDocument is called
        /// from a thread-pool task.
        /// </summary>
        private readonly StoreTransferEntryService _service;

        public MelroliaDirtyTracker Tracker { get { return _tracker; } }
        /// <summary>
        /// A loaded id wins over a pending one: if _currentTransferId is 0 and _pendingTransferId
        /// is 12, this returns 12.
        /// </summary>
        public int CurrentTransferId { get { return _currentTransferId > 0 ? _currentTransferId : _pendingTransferId; } }
        /// <summary>
        /// A pending id counts as edit mode even before _isEditMode is set.
        /// </summary>
        public bool IsEditMode { get { return _isEditMode || _pendingTransferId > 0; } }
        public bool IsBusy { get { return _busy; } }
        /// <summary>
        /// A locked document never reports unsaved changes, even if the tracker has recorded edits.
        /// </summary>
        public bool IsDirty { get { return _tracker.IsDirty && !IsDocumentLocked; } }
        private void ResetDirtyTracking() { _tracker.Reset(); }
        /// <summary>
        /// Locked when an existing document has a non-zero status, or whenever its fiscal year is
        /// closed, new or not.
        /// </summary>
        private bool IsDocumentLocked { get { return (_isEditMode && _status != 0) || _fiscalYearClosed; } }
        /// <summary>
        /// Needs both the edit flag and a real id, so a pending-only id does not count here.
        /// </summary>
        private bool IsRealEditMode { get { return _isEditMode && _currentTransferId > 0; } }

        /// <summary>
        /// Turns the permission record into cached flags; a null record disables every action and
        /// hides cost data.
        /// </summary>
        public void ApplyPermissions(PermissionRecord pr)
        {
            _pr = pr;
            _canSave = pr != null && (pr.CanAdd || pr.CanEdit);
            _canPost = pr != null && (pr.CanPost || pr.CanApprove);
            _canViewCost = pr != null && pr.CanViewCost;
            // Because _canViewCost is false when pr is null, the short-circuit means pr is never
            // dereferenced here for a null record.
            _canEditCost = _canViewCost && (pr.CanChangePrice || pr.CanSetExpenses);
            _canPrint = pr != null && pr.CanPrint;
            _canExport = pr != null && pr.CanExport;
            Visibility v = _canViewCost ? Visibility.Visible : Visibility.Collapsed;
            // The cost column, the total column and the cost tile share one visibility, so users
            // without cost rights see no cost figures anywhere.
            _colCost.Visibility = v; _colTotal.Visibility = v; _costTile.Visibility = v;
            RefreshControls();
        }

        /// <summary>
        /// Order matters: stores must be listed before RestoreStoreSelection can select them, and
        /// _initialized is set only after the defaults are in place, so SaveLastDestination ignores
        /// these programmatic choices.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                LoadStores();
                RefreshCostPolicyCaption();
                using (SuspendUi())
                {
                    SelectKind(0); RestoreStoreSelection(); SetDateTime(DateTime.Now);
                }
                UpdateConvertColumns();
                _initialized = true;
                // Dirty tracking is reset after the defaults are applied, so setup changes do not
                // count as user edits.
                ResetDirtyTracking(); RefreshTotals(); RefreshControls();
            }
            catch (Exception ex) { ReportError(ex, AppStrings.StfEc_LoadErr, "StoreTransferEntryWpfSurface.InitializeSurface", null); }
        }

        public void FocusSearch()
        {
            // Queued at Input priority instead of focusing at once, so focus is set after pending
            // higher-priority dispatcher work such as layout has run.
            Dispatcher.BeginInvoke(new Action(FocusSearchNow), DispatcherPriority.Input);
        }

        public void ShowMessage(string message, bool success)
        {
            ShowToast(message, success ? MessageSeverity.Success : MessageSeverity.Error);
        }

        public void ShowIssue(string message)
        {
            // Kept so the info bar can show the latest issue after the toast is gone;
            // ApplyDocument and ResetToNewDocument clear it.
            _lastIssue = message;
            RefreshInfoBar();
            ShowToast(message, MessageSeverity.Warning);
        }

        /// <summary>
        /// Shows the active cost policy name. When the name holds a bracketed part, the text
        /// outside the brackets and the text inside are split, and the one with Persian letters is
        /// preferred. For "A (B)" where only B has Persian letters, B is shown; when both or
        /// neither have them, the outer part wins.
        /// </summary>
        public void RefreshCostPolicyCaption()
        {
            if (_costPolicyText == null) return;
            string full = AppCostSettings.GetPolicyName(AppCostSettings.CurrentPolicy);
            string display = (full ?? string.Empty).Trim();
            int b = display.IndexOf('('), b2 = b >= 0 ? display.IndexOf(')', b + 1) : -1;
            if (b >= 0 && b2 > b)
            {
                string first = (display.Substring(0, b) + Localization2.UiStrings.FieldSeparator() + display.Substring(b2 + 1)).Trim();
                string second = display.Substring(b + 1, b2 - b - 1).Trim();
                display = IsPersianText(first) || !IsPersianText(second)
                    ? first : second;
            }
            _costPolicyText.Text = display;
            // The tooltip always carries the untrimmed full name, and it is removed when the name
            // is blank.
            _costPolicyText.ToolTip = string.IsNullOrWhiteSpace(full) ? (object)null : "مبنای قیمت‌گذاری فعال: " + full;
        }

        /// <summary>
        /// True if any character lies in the Unicode Arabic block U+0600–U+06FF, which Persian
        /// letters use; null or empty gives false.
        /// </summary>
        private static bool IsPersianText(string value)
        {
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
                if (text[i] >= 0x0600 && text[i] <= 0x06FF)
                    return true;
            return false;
        }

        /// <summary>
        /// Rows are white, rows with alternation index 1 take AltRowBack, and rows whose item has
        /// HasDuplicateWarning true take the warning colours.
        /// </summary>
        private static Style CreateRowStyle()
        {
            Style st = new Style(typeof(DataGridRow)) { Setters = { new Setter(Control.BackgroundProperty, Brushes.White) } };
            Trigger alt = new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1 };
            alt.Setters.Add(new Setter(Control.BackgroundProperty, AltRowBack)); st.Triggers.Add(alt);
            // Added after the alternation trigger, so when both match, the later trigger's
            // background wins and a warned row keeps its warning colour.
            DataTrigger warn = new DataTrigger { Binding = new Binding("HasDuplicateWarning"), Value = true };
            warn.Setters.Add(new Setter(Control.BackgroundProperty, WarnBack));
            warn.Setters.Add(new Setter(Control.ForegroundProperty, WarnFore)); st.Triggers.Add(warn);
            return st;
        }
        private static Style CreateCellStyle()
        {
            // Cells draw no border or focus rectangle, so the selection background is the only cue
            // for the current cell.
            Style st = new Style(typeof(DataGridCell)) { Setters = { new Setter(Control.BorderThicknessProperty, new Thickness(0)), new Setter(FocusVisualStyleProperty, null) } };
            Trigger sel = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter(Control.BackgroundProperty, SelectedCellBack));
            sel.Setters.Add(new Setter(Control.ForegroundProperty, FormKit.TextBrush()));
            sel.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            st.Triggers.Add(sel);
            return st;
        }
        /// <summary>
        /// Builds a bold key followed by the separator and the value in the primary brush, laid out
        /// horizontally.
        /// </summary>
        private static StackPanel CreateLabelValuePanel(string key, string value)
        {
            return new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = key, FontWeight = FontWeights.SemiBold }, new TextBlock { Text = Localization2.UiStrings.FieldSeparator() + value, Foreground = FormKit.PrimaryBrush() } } };
        }
        private static TextBlock CreateIconTextBlock(string glyph, double size, Brush brush)
        {
            return new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = size, Foreground = brush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        /// <summary>
        /// The shortcut text is forced left-to-right so key names such as Ctrl+S keep their order
        /// inside a right-to-left layout; it is omitted when empty.
        /// </summary>
        private static object CreateIconLabelPanel(string glyph, string label, string shortcut)
        {
            StackPanel s = new StackPanel { Orientation = Orientation.Horizontal };
            s.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            s.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(shortcut)) s.Children.Add(new TextBlock { Text = shortcut, FontSize = 11.0, Opacity = 0.72, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight });
            return s;
        }
        /// <summary>
        /// Factory for a small toolbar button created inside a template, so every row or cell gets
        /// its own button instance.
        /// </summary>
        private static FrameworkElementFactory CreateToolbarButton(string content, string tooltip, RoutedEventHandler handler)
        {
            FrameworkElementFactory f = new FrameworkElementFactory(typeof(Button));
            f.SetValue(ContentControl.ContentProperty, content);
            f.SetValue(Control.TemplateProperty, FormKit.RoundedButtonTemplate());
            f.SetValue(FrameworkElement.HeightProperty, 26.0); f.SetValue(FrameworkElement.WidthProperty, 54.0);
            f.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 4, 0));
            f.SetValue(Control.PaddingProperty, new Thickness(8, 0, 8, 0));
            f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            f.SetValue(Control.BackgroundProperty, Brushes.White); f.SetValue(Control.BorderBrushProperty, EditorBorder);
            f.SetValue(Control.BorderThicknessProperty, new Thickness(1)); f.SetValue(Control.ForegroundProperty, FormKit.PrimaryBrush());
            f.SetValue(Control.FontSizeProperty, 11.5);
            // Not focusable, so clicking the button does not take keyboard focus away from the
            // grid or the editor.
            f.SetValue(FrameworkElement.CursorProperty, Cursors.Hand); f.SetValue(UIElement.FocusableProperty, false);
            f.SetValue(FrameworkElement.ToolTipProperty, tooltip); f.SetValue(AutomationProperties.NameProperty, tooltip);
            // IsEnabled follows the IsEnabled property of the bound data item, one way, rather
            // than the surface's own state.
            f.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
            f.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, handler);
            return f;
        }
        /// <summary>
        /// A button template with only a centred ContentPresenter: no border, background or hover
        /// chrome.
        /// </summary>
        private static ControlTemplate ParseControlTemplate()
        {
            return (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></ControlTemplate>");
        }
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes cannot be changed afterwards, which lets them be shared as static
            // resources and used from any thread.
            brush.Freeze();
            return brush;
        }

        private void HandleShortcuts(object sender, KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System, so the real key is read from SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            ModifierKeys mods = Keyboard.Modifiers;
            // Surface-wide conventions.
            if (key == Key.Enter && mods == ModifierKeys.Control) { e.Handled = true; PostTransfer(); return; }
            // F2 means "pick an item" while in the search box or the grid, and "start a new
            // document" anywhere else.
            if (key == Key.F2 && mods == ModifierKeys.None) { e.Handled = true; if (e.OriginalSource == _txtSearch || (_grid != null && _grid.IsKeyboardFocusWithin)) FocusSearchAndPick(); else ConfirmAndReset(); return; }
            if (key == Key.F3 && mods == ModifierKeys.None) { e.Handled = true; SaveDocument(); return; }
            if (key == Key.F5 && mods == ModifierKeys.None) { e.Handled = true; SaveAndPrint(); return; }
            if (key == Key.S && mods == ModifierKeys.Control) { e.Handled = true; SaveDocument(); return; }
            if (key == Key.Q && mods == ModifierKeys.Control) { e.Handled = true; if (_host != null) _host.ToggleHelp(); return; }
            // If no line is selected the cast yields null, which is passed on to RemoveLine as is.
            if (key == Key.F8 && mods == ModifierKeys.None) { e.Handled = true; RemoveLine(_grid.SelectedItem as StoreTransferEntryLine); return; }
            // Inside the search box every other key returns unhandled, so typing and editing keys
            // reach the TextBox.
            if (e.OriginalSource == _txtSearch)
            {
                bool hasSearch = !string.IsNullOrWhiteSpace(_txtSearch.Text);
                // Tab triggers a search only when there is text; an empty box lets Tab move focus
                // normally.
                if ((key == Key.Enter && mods == ModifierKeys.None) || (key == Key.Tab && mods == ModifierKeys.None && hasSearch))
                { e.Handled = true; SearchBarcode(); return; }
                // Down moves to the first line's quantity field; with no lines FirstOrDefault
                // gives null.
                if (key == Key.Down && mods == ModifierKeys.None) { e.Handled = true; FocusLineField(_lines.FirstOrDefault(), Localization2.UiStrings.QuantityAltField()); }
                return;
            }
            // Barcode/number scanners usually emit Enter. Keep that scan flow uninterrupted,
            // while normal Enter still behaves like Tab inside the document body only.
            if (key == Key.Enter && mods == ModifierKeys.None && IsEnterNavigable(e.OriginalSource as DependencyObject)) { e.Handled = true; UIElement focused = Keyboard.FocusedElement as UIElement; if (focused != null) focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); return; }
            // Control+Delete is intentionally left untouched for TextBox word deletion.
            if (key == Key.Delete && mods == ModifierKeys.None && _grid.IsKeyboardFocusWithin && !(e.OriginalSource is TextBox)) { e.Handled = true; RemoveLine(_grid.SelectedItem as StoreTransferEntryLine); }
        }
        /// <summary>Escape belongs to the fiche frame only: child editors use Escape for cancel/close locals first.</summary>
        private void HandleEscapeKey(object sender, KeyEventArgs e)
        {
            // Skips events a child already handled, so an editor that used Escape to cancel keeps
            // it.
            if (e.Handled || e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true; if (_host != null) _host.RequestClose();
        }

        /// <summary>
        /// Enter acts as Tab only inside the header card, never while a store dropdown is open
        /// (Enter there commits the choice), and never on a radio button.
        /// </summary>
        private bool IsEnterNavigable(DependencyObject source)
        {
            if (source == null || _headerCard == null || !_headerCard.IsAncestorOf(source)) return false;
            if (_cmbSource.IsDropDownOpen || _cmbDest.IsDropDownOpen) return false;
            return !(source is RadioButton);
        }

        private void UpdateSearchPlaceholder()
        {
            if (_searchPlaceholder == null || _txtSearch == null) return;
            // The placeholder shows only when the box is empty and not focused; typing or focusing
            // hides it.
            _searchPlaceholder.Visibility = string.IsNullOrEmpty(_txtSearch.Text) && !_txtSearch.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rows with a missing or non-positive id are skipped; the first row flagged IsDefault
        /// becomes _defaultStoreId, which stays 0 when none is flagged.
        /// </summary>
        private void LoadStores()
        {
            DataTable stores = _service.GetStores();
            List<AccountPickerOption> options = new List<AccountPickerOption>();
            _defaultStoreId = 0;
            if (stores != null) foreach (DataRow r in stores.Rows)
            {
                int id = FormKit.SafeInt(r, StoreFvCol.StoreID, 0);
                if (id <= 0) continue;
                options.Add(new AccountPickerOption { Id = id, Name = FormKit.SafeStr(r, StoreFvCol.StoreName, Localization2.UiStrings.EmptyValueText()) });
                if (_defaultStoreId == 0 && FormKit.SafeBool(r, "IsDefault", false)) _defaultStoreId = id;
            }
            using (SuspendUi())
            {
                _cmbSource.ItemsSource = options;
                // The destination picker gets its own list copy holding the same option objects,
                // so the two pickers do not share one collection.
                _cmbDest.ItemsSource = options.ToList();
            }
            // Cost centers are reloaded with the stores, which also resets the cost-center choice
            // to the first entry.
            LoadCostCenters();
        }

        private void LoadCostCenters()
        {
            // Index 0 is always the "no center" entry with Id 0, which GetSelectedCostCenterId
            // maps to null.
            List<AccountPickerOption> options = new List<AccountPickerOption> { new AccountPickerOption { Id = 0, Name = AppStrings.StfEc_NoCenter } };
            DataTable centers = MelroliaLookupCacheService.GetCostCenters(false);
            if (centers != null) foreach (DataRow r in centers.Rows)
            {
                int id = FormKit.SafeInt(r, CoccObjectCols.CostCenterID, 0);
                if (id <= 0) continue;
                // A center whose code matches the general code, ignoring case, gets an extra
                // second line in its display name.
                bool general = string.Equals(FormKit.SafeStr(r, CoccObjectCols.CostCenterCode, Localization2.UiStrings.EmptyValueText()), CostCenterResolver.GeneralCode, StringComparison.OrdinalIgnoreCase);
                string code = FormKit.SafeStr(r, CoccObjectCols.CostCenterCode, Localization2.UiStrings.EmptyValueText());
                // Display name is code, separator, name; the code and separator are dropped when
                // the code is blank.
                options.Add(new AccountPickerOption { Id = id, Code = code, Name = (string.IsNullOrWhiteSpace(code) ? string.Empty : code + Localization2.UiStrings.PayTypeSeparator()) + FormKit.SafeStr(r, CoccObjectCols.CostCenterName, Localization2.UiStrings.EmptyValueText()) + (general ? Environment.NewLine + "پیش‌فرض عمومی حسابداری" : string.Empty) });
            }
            using (SuspendUi()) { _cmbCenter.ItemsSource = options; _cmbCenter.SelectedIndex = 0; }
        }

        private int? GetSelectedCostCenterId()
        {
            AccountPickerOption option = _cmbCenter == null ? null : _cmbCenter.SelectedItem as AccountPickerOption;
            // Both "nothing selected" and the Id 0 entry come back as null, so callers never see 0
            // as a center id.
            return option == null || option.Id <= 0 ? (int?)null : option.Id;
        }

        private void SetSelectedCostCenter(int? id)
        {
            if (_cmbCenter == null) return;
            // Null or non-positive ids select the Id 0 entry.
            _cmbCenter.SelectedValue = id.HasValue && id.Value > 0 ? id.Value : 0;
            // An id that matches no listed center leaves nothing selected, so selection falls back
            // to the first entry.
            if (_cmbCenter.SelectedItem == null) _cmbCenter.SelectedIndex = 0;
        }

        private void RestoreStoreSelection()
        {
            // User/cache preferences are advisory.  If legacy data contains the same store for both
            // sides, prefer the source to preserve a start-to-receive operational flow.
            int last = PrintPreferenceStore.GetUserCopies();
            // The value stored under GetUserCopies is used as the last source store id; without a
            // positive value the default store is tried.
            SelectById(_cmbSource, last > 0 ? last : _defaultStoreId);
            // If the stored store is no longer listed, the selection comes back empty and the
            // default store is selected instead.
            if (GetSelectedId(_cmbSource) <= 0 && _defaultStoreId > 0) SelectById(_cmbSource, _defaultStoreId);
            _currentStoreId = GetSelectedId(_cmbSource);
            int dest = PrintPreferenceStore.GetDeviceCopies();
            // Destination is restored only when it differs from the source: with source 3 and a
            // stored destination 3, the destination is cleared.
            if (dest > 0 && dest != _currentStoreId) SelectById(_cmbDest, dest); else _cmbDest.SelectedIndex = -1;
        }

        public async Task LoadDocumentAsync(int transferId)
        {
            // Ignored for non-positive ids or while busy. The kind, cost centers and date are
            // reset before loading, so a failed or empty load leaves a neutral header.
            if (transferId <= 0 || _busy) return; _busy = true; try { SelectKind(0); LoadCostCenters(); SetDateTime(DateTime.Now); RefreshControls();
                // The service call runs on the thread pool; the await resumes on the UI thread, so
                // ApplyDocument can touch controls.
                StoreTransferEntryDocument document = await Task.Run(() => _service.LoadDocument(transferId));
                // A null document returns early; finally still clears _busy and refreshes the
                // controls.
                if (document == null) return;
                ApplyDocument(document); ShowToast("اسناد موجود همین‌جا باز شد.", MessageSeverity.Success); }
            catch (Exception ex) { ShowToast("ابتدا منطق پیشین بارگذاری استاد بازگردانده شود: " + StoreTransferEntryService.BuildStoredProcedureGuidance(ex), MessageSeverity.Error); }
            finally { _busy = false; RefreshControls(); }
        }

        /// <summary>
        /// Copies the loaded document into the surface: header state, stores, cost center, date,
        /// notes and lines all change inside one SuspendUi scope.
        /// </summary>
        private void ApplyDocument(StoreTransferEntryDocument document)
        {
            using (SuspendUi())
            {
                // A loaded document clears any pending id and switches to edit mode, which also
                // blocks later kind changes.
                _pendingTransferId = 0; _currentTransferId = document.TransferID; _isEditMode = true; _transferNo = document.TransferNo ?? string.Empty;
                _status = document.Status; _fiscalYearClosed = document.IsFiscalYearClosed; _usesPostedCost = document.UsesPostedCost; _loadedCreatedAt = document.CreatedAt; _lastIssue = null;
                SelectKind(document.Kind); SelectById(_cmbSource, document.SourceStoreID); _currentStoreId = document.SourceStoreID;
                // A null destination is passed as 0.
                SelectById(_cmbDest, document.DestStoreID ?? 0); SetSelectedCostCenter(document.CostCenterID); SetDateTime(document.TransferDate);
                _txtNotes.Text = document.Notes ?? string.Empty; _txtSearch.Text = string.Empty; _lines.Clear();
                foreach (StoreTransferEntryLine line in document.Lines) _lines.Add(line);
                RenumberLines(); UpdateConvertColumns();
            }
            // Tracking is reset after loading so the loaded values count as clean, then totals and
            // control states are recalculated.
            ResetDirtyTracking(); RefreshTotals(); RefreshControls();
            if (_lines.Count > 0) _grid.ScrollIntoView(_lines[0]);
        }

        private void ConfirmAndReset()
        {
            if (_busy) return;
            try
            {
                // Asks only when there are lines or notes; the line count is added to the message
                // only when there are lines. Cancelling keeps the current document.
                if (_lines.Count > 0 || !string.IsNullOrWhiteSpace(_txtNotes.Text))
                { if (!ConfirmCustom((_lines.Count > 0 ? String.Format("سند جاری شامل {0} ردیف است.", _lines.Count) : string.Empty) + Environment.NewLine + AppStrings.Line_AbandonQ, AppStrings.StfEc_Title, AppStrings.StfEc_NewBtn)) return; }
                ResetToNewDocument();
            }
            catch (Exception ex) { ReportError(ex, AppStrings.StfEc_NewErr, "StoreTransferEntryWpfSurface.NewDocument", null); }
        }

        /// <summary>
        /// Returns the surface to a blank new document, mirroring ApplyDocument field for field.
        /// </summary>
        private void ResetToNewDocument()
        {
            // _session changes on every reset, so a saved copy of it no longer matches once the
            // document has been replaced.
            _session++;
            using (SuspendUi())
            {
                _lines.Clear(); _txtNotes.Text = string.Empty; _txtSearch.Text = string.Empty;
                _currentTransferId = 0; _pendingTransferId = 0; _isEditMode = false; _transferNo = string.Empty;
                _status = 0; _fiscalYearClosed = false; _usesPostedCost = false; _loadedCreatedAt = null; _lastIssue = null;
                SelectKind(0); RestoreStoreSelection(); SetSelectedCostCenter(null); SetDateTime(DateTime.Now);
                UpdateConvertColumns();
            }
            ResetDirtyTracking(); RefreshTotals(); RefreshControls();
            FocusSearch();
        }

        private void SelectKind(int kind)
        {
            // Out-of-range kinds fall back to 0: with three chips, kind 5 selects chip 0.
            if (kind < 0 || kind >= _kindChips.Length) kind = 0;
            _kind = kind;
            using (SuspendUi()) _kindChips[kind].IsChecked = true;
        }

        /// <summary>
        /// Handles a user picking a kind chip. Ignored during programmatic updates or when the kind
        /// is unchanged.
        /// </summary>
        private void ChangeKind(int kind)
        {
            if (_suppressUi > 0 || kind == _kind) return;
            // Busy, locked and already-saved documents keep their kind; the chip is set back, and
            // only the editable saved case shows a warning.
            if (_busy || IsDocumentLocked || _isEditMode) { SelectKind(_kind); if (_isEditMode && !IsDocumentLocked) ShowWarning("برای موجودی در راه، نوع سند جدید را انتخاب کنید."); return; }
            _kind = kind;
            // Kinds that are not serial outgoing types drop any serials already entered on the
            // lines.
            if (!StoreTransfer.IsSerialOutgoingType(kind)) foreach (StoreTransferEntryLine line in _lines) StoreTransferEntryRules.ClearSerials(line);
            // Any kind other than 0 clears the destination store.
            if (kind != 0) using (SuspendUi()) _cmbDest.SelectedIndex = -1;
            if (!StoreTransferEntryRules.IsConvertKind(kind)) foreach (StoreTransferEntryLine line in _lines) StoreTransferEntryRules.ClearConvertFields(line);
            // Convert kinds also start pending background work after the refresh.
            UpdateConvertColumns(); NoteUserEdit(); RefreshTotals(); RefreshControls(); if (StoreTransferEntryRules.IsConvertKind(kind)) StartPendingWorkAsync();
        }

        private void UpdateConvertColumns()
        {
            // The four conversion columns are shown only for convert kinds.
            Visibility v = StoreTransferEntryRules.IsConvertKind(_kind) ? Visibility.Visible : Visibility.Collapsed;
            _colConvertUnit.Visibility = v;
            _colFromFactor.Visibility = v;
            _colToFactor.Visibility = v;
            _colResult.Visibility = v;
        }

        private void ReservedHook()
        {
        }

        private void SaveLastDestination()
        {
            // Skipped during programmatic changes and before initialization, so only a user's
            // destination choice is saved as the preference.
            if (_suppressUi > 0 || !_initialized) return;
            PrintPreferenceStore.SetDeviceCopies(GetSelectedId(_cmbDest));
        }

        private void SetDateTime(DateTime value)
        {
            // _dateSeed keeps the full value, seconds included, while the controls show only the
            // date and the formatted time.
            _dateSeed = value; _dtDate.SelectedDate = value.Date;
            _txtTime.Text = value.ToString(Localization2.UiStrings.DateTimeFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Combines the date picker and time text into one value, or returns false with a message
        /// for the user.
        /// </summary>
        private bool TryReadDateTime(out DateTime result, out string error)
        {
            result = _dateSeed; error = string.Empty;
            if (!_dtDate.SelectedDate.HasValue) { error = "تاریخ سند را انتخاب کنید."; return false; }
            string text = NormalizeDigits(_txtTime.Text).Trim();
            TimeSpan value;
            // Accepts h:mm or hh:mm after digit normalization, and rejects anything under zero or
            // at 24 hours or more.
            if (!TimeSpan.TryParseExact(text, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out value) || value < TimeSpan.Zero || value.TotalHours >= 24)
            { error = "ساعت سند باید به شکل HH:mm و در بازه صحیح باشد."; return false; }
            DateTime date = _dtDate.SelectedDate.Value.Date;
            // If neither the date nor the time text changed from what SetDateTime wrote, the seed
            // is returned, so seconds survive; an edited time such as 11:00 gives date plus
            // 11:00:00.
            if (date == _dateSeed.Date && text == _dateSeed.ToString(Localization2.UiStrings.DateTimeFormat(), CultureInfo.InvariantCulture)) { result = _dateSeed; return true; }
            result = date.Add(value);
            return true;
        }

        /// <summary>
        /// Maps Extended Arabic-Indic digits (U+06F0–U+06F9) and Arabic-Indic digits
        /// (U+0660–U+0669) to ASCII, and the Arabic decimal separator or a dot to a colon, so
        /// "۱۰.۳۰" becomes "10:30".
        /// </summary>
        private static string NormalizeDigits(string value)
        {
            char[] chars = (value ?? string.Empty).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '\u06F0' && chars[i] <= '\u06F9') chars[i] = (char)('0' + (chars[i] - '\u06F0'));
                else if (chars[i] >= '\u0660' && chars[i] <= '\u0669') chars[i] = (char)('0' + (chars[i] - '\u0660'));
                else if (chars[i] == '\u066B' || chars[i] == '.') chars[i] = ':';
            }
            return new string(chars);
        }

        private void FocusSearchAndPick()
        {
            if (_busy) return;
            // Focus moves to the search box first, then the picker opens with no initial text.
            if (_txtSearch.IsEnabled && !_txtSearch.IsKeyboardFocused) _txtSearch.Focus();
            AddItemFromSearchAsync(null, null);
        }

        /// <summary>
        /// async void, so every failure is caught here and shown as a toast instead of escaping.
        /// </summary>
        private async void AddItemFromSearchAsync(string initialText, StoreTransferEntryLine replaceLine)
        {
            if (_busy) return;
            // No cost center is passed to the picker as 0.
            int centerId = GetSelectedCostCenterId() ?? 0;
            try
            {
                // Any result other than OK (null) leaves the document unchanged.
                System.Collections.Generic.List<FrmItemPicker.PickedItem> selected = FrmItemPicker.PickItems(null, _service.SearchItems, () => 0, centerId,
                    GetSearchPopupLocation(), string.IsNullOrWhiteSpace(initialText) ? null : initialText.Trim());
                if (selected == null) return;
                await ApplyPickedItemsAsync(selected, replaceLine);
            }
            catch (Exception ex) { ShowToast("خطا در جست‌وجوی کالا: " + ex.Message, MessageSeverity.Error); }
        }

        /// <summary>
        /// Screen position of the search host's bottom edge at its x origin, rounded to whole
        /// pixels for the picker window; null when the host is missing or hidden.
        /// </summary>
        private System.Drawing.Point? GetSearchPopupLocation()
        {
            try
            {
                if (_searchHost == null || !_searchHost.IsVisible) return null;
                Point p = _searchHost.PointToScreen(new Point(0, _searchHost.ActualHeight));
                return new System.Drawing.Point((int)Math.Round(p.X), (int)Math.Round(p.Y));
            }
            catch (InvalidOperationException) { return null; }
        }
    }
}
