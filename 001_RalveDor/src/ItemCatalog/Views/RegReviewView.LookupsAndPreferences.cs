/*
 * Builds part of the register review screen and fills its filters. The builders create a checkbox
 * selection column, a footer with paging buttons and text areas, and an action bar whose buttons
 * mostly route to one shared ExportToolbarHandlers instance. ReloadLookups fills the account,
 * user, cost center, type and status combos, then calls RestorePreferences, with filter events
 * suppressed for the whole run. SavePreferences and RestorePreferences keep per-user settings
 * under keys from BuildPrefKey. The date range is stored as a day count and rebuilt from today,
 * and the restored choices are copied into the view model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalveDor;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using MelroliaPermission = RalveDor.Permission.PermissionService;
using UiStrings = Localization2.UiStrings;

namespace ItemCatalog.Views
{
    /// <summary>
    /// شاشة عرض وتصفية القيود (WPF).
    /// </summary>
    internal sealed partial class RegReviewView : UserControl
    {
        // ══════ بناء الأعمدة ══════
        private DataGridTemplateColumn CreateSelectionColumn()
        {
            // The cell template is a CheckBox factory, so each row gets its own checkbox bound to
            // that row's data item.
            var factory = new FrameworkElementFactory(typeof(CheckBox));
            // A two-way binding with the PropertyChanged trigger writes the row's selected flag as
            // soon as the box toggles, not when the cell loses focus.
            factory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(UiStrings.SelectedPropertyName())
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            });
            factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.SetValue(ToolTipProperty, UiStrings.SelectRowTooltip());
            factory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(
                (_, __) => { }));
            // Fixed 65-pixel width, and sorting is turned off for this column.
            return new DataGridTemplateColumn
            {
                Header = UiStrings.SelectColumnHeader(),
                Width = new DataGridLength(65),
                CellTemplate = new DataTemplate { VisualTree = factory },
                HeaderStyle = FormKit.HeaderTextStyle(),
                CanUserSort = false
            };
        }
        /// <summary>
        /// Builds a DockPanel and stores the footer controls in fields. The add order matters: a
        /// DockPanel fills its last child into the remaining space, so the unset-dock status text,
        /// added last, takes the middle between the right-docked count and the left-docked pager.
        /// </summary>
        private FrameworkElement BuildFooter()
        {
            var dock = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };

            // عدد السجلات على اليمين.
            _footerText = new TextBlock { Foreground = FormKit.MutedBrush(), VerticalAlignment = VerticalAlignment.Center };
            // Added first so the count text claims the right edge before the pager is placed.
            DockPanel.SetDock(_footerText, Dock.Right);
            dock.Children.Add(_footerText);

            // أزرار التنقل على اليسار.
            var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            DockPanel.SetDock(pager, Dock.Left);
            // Pager order is first, previous, page info text, next, last, so _pageInfo sits
            // between the two inner buttons.
            _btnFirst = CreatePagingButton(UiStrings.FirstPageGlyph(), UiStrings.FirstPageTooltip());
            _btnPrev = CreatePagingButton(UiStrings.PreviousPageGlyph(), UiStrings.PreviousPageTooltip());
            _btnNext = CreatePagingButton(UiStrings.NextPageGlyph(), UiStrings.NextPageTooltip());
            _btnLast = CreatePagingButton(UiStrings.LastPageGlyph(), UiStrings.LastPageTooltip());
            _btnFirst.Click += OnFirstPageClick;
            _btnPrev.Click += OnPreviousPageClick;
            _btnNext.Click += OnRefreshClick;
            _btnLast.Click += OnLastPageClick;
            _pageInfo = new TextBlock { Foreground = FormKit.MutedBrush(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            pager.Children.Add(_btnFirst);
            pager.Children.Add(_btnPrev);
            pager.Children.Add(_pageInfo);
            pager.Children.Add(_btnNext);
            pager.Children.Add(_btnLast);
            dock.Children.Add(pager);

            // شريط الحالة في المنتصف.
            _statusText = new TextBlock
            {
                Foreground = FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // No Dock is set and it is the last child, so it fills whatever width the two docked
            // parts leave.
            dock.Children.Add(_statusText);
            return dock;
        }

        /// <summary>
        /// Every paging button is a 42-wide outline button with 2 pixels of margin on each side.
        /// </summary>
        private static Button CreatePagingButton(string glyph, string tooltip)
        {
            var btn = FormKit.OutlineActionButton(glyph, 42, false);
            btn.ToolTip = tooltip;
            btn.Margin = new Thickness(2, 0, 2, 0);
            return btn;
        }

        private FrameworkElement BuildActionBar()
        {
            // Three columns of Auto, Star and Auto widths. The star column takes the leftover
            // width, so the create group sits between the two auto-sized groups however wide the
            // window is.
            var outer = new Grid { Margin = new Thickness(0, 6, 0, 12) };
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // One handler object with Owner set to this view is shared by most buttons below,
            // including the export menu items.
            var handlers = new ExportToolbarHandlers { Owner = this };
            var left = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _btnDelete = FormKit.OutlineActionButton(UiStrings.DeleteButtonText(), 80, true);
            _btnDelete.Height = 36;
            _btnDelete.ToolTip = UiStrings.DeleteButtonTooltip();
            _btnDelete.Click += (_, __) => _ = RefreshDataAsync();
            var btnDeleteSub = FormKit.OutlineActionButton(UiStrings.DeleteSideButtonText(), 80, false);
            btnDeleteSub.Height = 36;
            btnDeleteSub.ToolTip = UiStrings.DeleteSideButtonTooltip();
            btnDeleteSub.Click += handlers.RaiseCloseRequested;
            left.Children.Add(_btnDelete);
            left.Children.Add(CreateSpacer(8));
            left.Children.Add(btnDeleteSub);
            Grid.SetColumn(left, 0);
            outer.Children.Add(left);

            // المجموعة 2: زر أزرق مصمت متميز بصرياً.
            var createGroup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The new button is built directly with a solid blue fill, unlike the outline buttons
            // used elsewhere in this bar.
            _btnNew = new Button
            {
                Content = UiStrings.NewButtonText(),
                Width = 115,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Passes two brushes, the second a darker blue than the first, along with white text
            // and the value 8.
            FormKit.ApplyButtonStyle(_btnNew,
                new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                Brushes.White, 8);
            _btnNew.Click += handlers.NewReg;
            var btnCreateSub = FormKit.OutlineActionButton(UiStrings.NewSideButtonText(), 115, false);
            btnCreateSub.Height = 36;
            btnCreateSub.ToolTip = UiStrings.NewSideButtonTooltip();
            btnCreateSub.Click += handlers.OpenSelectedRegister;
            createGroup.Children.Add(_btnNew);
            createGroup.Children.Add(CreateSpacer(8));
            createGroup.Children.Add(btnCreateSub);
            Grid.SetColumn(createGroup, 1);
            outer.Children.Add(createGroup);

            // المجموعة 3: إجراءات عامة عادية
            var middle = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            _btnOpen = FormKit.OutlineActionButton(UiStrings.OpenButtonText(), 95, false);
            _btnOpen.Height = 36;
            _btnOpen.ToolTip = UiStrings.OpenButtonTooltip();
            _btnOpen.Click += handlers.OpenSelectedReg;
            _btnMakePermanent = FormKit.OutlineActionButton(UiStrings.MakePermanentButtonText(), 115, false);
            _btnMakePermanent.Height = 36;
            _btnMakePermanent.ToolTip = UiStrings.MakePermanentButtonTooltip();
            _btnMakePermanent.Click += handlers.MakePermanentAsync;
            _btnPrint = FormKit.OutlineActionButton(UiStrings.PrintButtonText(), 80, false);
            _btnPrint.Height = 36;
            _btnPrint.ToolTip = UiStrings.PrintButtonTooltip();
            _btnPrint.Click += (_, __) => PrintSelectedReg();
            _btnWhatsApp = FormKit.OutlineActionButton(UiStrings.WhatsAppButtonText(), 80, false);
            _btnWhatsApp.Height = 36;
            _btnWhatsApp.ToolTip = UiStrings.WhatsAppButtonTooltip();
            _btnWhatsApp.Click += handlers.ShareCheckedRegs;
            _btnDetails = FormKit.OutlineActionButton(UiStrings.DetailsButtonText(), 80, false);
            _btnDetails.Height = 36;
            _btnDetails.ToolTip = UiStrings.DetailsButtonTooltip();
            _btnDetails.Click += handlers.ToggleDetails;
            _btnAttachments = FormKit.OutlineActionButton(UiStrings.AttachmentsButtonText(), 85, false);
            _btnAttachments.Height = 36;
            _btnAttachments.ToolTip = UiStrings.AttachmentsButtonTooltip();
            _btnAttachments.Click += handlers.OpenSelectedAttachments;
            _btnExport = FormKit.OutlineActionButton(UiStrings.ExportButtonText(), 85, false);
            _btnExport.Height = 36;

            // قائمة منسدلة لتصدير البيانات
            var exportMenu = new ContextMenu { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            var itemPrint = new MenuItem { Header = UiStrings.ExportCurrentPageText() };
            itemPrint.Click += handlers.ExportCurrentPageAsync;
            var itemSelected = new MenuItem { Header = UiStrings.ExportAllMatchesText() };
            itemSelected.Click += handlers.ExportAllMatchesAsync;
            var itemExcel = new MenuItem { Header = UiStrings.ExportCheckedText() };
            itemExcel.Click += handlers.ExportCheckedAsync;
            exportMenu.Items.Add(itemPrint);
            exportMenu.Items.Add(itemSelected);
            exportMenu.Items.Add(itemExcel);
            _btnExport.ContextMenu = exportMenu;
            // The export button opens its context menu on a normal click. Setting PlacementTarget
            // before IsOpen places the menu relative to the button, because opening it from code
            // does not set a target the way a right-click does.
            _btnExport.Click += (_, __) => { exportMenu.PlacementTarget = _btnExport; exportMenu.IsOpen = true; };

            // The general buttons are spaced 6 pixels apart, while the other two groups use 8.
            middle.Children.Add(_btnOpen);
            middle.Children.Add(CreateSpacer(6));
            middle.Children.Add(_btnMakePermanent);
            middle.Children.Add(CreateSpacer(6));
            middle.Children.Add(_btnPrint);
            middle.Children.Add(CreateSpacer(6));
            middle.Children.Add(_btnWhatsApp);
            middle.Children.Add(CreateSpacer(6));
            middle.Children.Add(_btnDetails);
            middle.Children.Add(CreateSpacer(6));
            middle.Children.Add(_btnAttachments);
            middle.Children.Add(CreateSpacer(6));
            middle.Children.Add(_btnExport);
            Grid.SetColumn(middle, 2);
            outer.Children.Add(middle);

            return outer;
        }

        /// <summary>
        /// An empty Border of fixed width works as a horizontal gap inside the StackPanels.
        /// </summary>
        private static FrameworkElement CreateSpacer(double width) => new Border { Width = width };

        // ══════ تحميل الصفحة ══════
        public void LoadPermissions()
        {
            // Reads the permission object for this screen's key, then refreshes the action buttons
            // from it.
            _permission = MelroliaPermission.For(UiStrings.ScreenKey());
            UpdateActionButtons();
        }

        /// <summary>تهيئة فلاتر القيود (حسابات، مستخدمون، مراكز تكلفة، نوع/حالة) ثم استعادة الإعدادات المحفوظة.</summary>
        private void ReloadLookups()
        {
            // The flag stays set while combos get new sources and selections, including the
            // restore step. The finally block clears it even if a step throws.
            _suppressFilterEvents = true;
            try
            {
                try
                {
                    // If loading accounts fails, the error is logged and a toast is shown, and the
                    // remaining filters still load.
                    _cmbAccount.SetSource(MelroliaLookupCacheService.GetAllSubAccountsUnfiltered(false));
                }
                catch (Exception ex)
                {
                    LogError(ex, UiStrings.SubAccountsOperation());
                }
                // The account combo is cleared after its source is set, so it starts with no
                // selection.
                _cmbAccount.Clear();

                // The user list begins with an "all users" entry with id 0. Selecting 0 means no
                // user filter, and RestorePreferences treats only ids above 0 as a real user.
                var users = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = UiStrings.AllUsersText() } };
                users.AddRange(LoadLookupItems(UiStrings.UsersLookupSql()));
                _cmbUser.ItemsSource = users;
                _cmbUser.SelectedValue = 0;
                EnableTextSearch(_cmbUser);

                var centers = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = 0, Name = UiStrings.AllCentersText() } };
                // Picks between two center queries, depending on whether the sector group is
                // visible.
                var centerSql = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.SectorGroupKey()) ? UiStrings.CentersBySectorSql() : UiStrings.CentersLookupSql();
                centers.AddRange(LoadLookupItems(centerSql));
                _cmbCenter.ItemsSource = centers;
                // حصر تصفية مركز التكلفة على الشركة النشطة (تطبيق مستوى الشركة).
                if (!MelroliaCostCenterScope.ApplyToWpfCombo<ItemEditorLookupItem>(_cmbCenter, c => c.Id, UiStrings.ScreenKey()))
                {
                    _cmbCenter.SelectedValue = 0;
                    EnableTextSearch(_cmbCenter);
                }
                // A selected id above 0 becomes the center filter, and 0 or a non-int becomes
                // null. For example, selection 0 gives null, which then goes through
                // EnforceNullable for this screen.
                _viewModel.CenterId = MelroliaCostCenterScope.EnforceNullable(_cmbCenter.SelectedValue is int t && t > 0 ? (int?)t : null, UiStrings.ScreenKey());

                // Type and status use -1 as their "all" id, and RestorePreferences treats any id
                // of 0 or more as a real filter.
                var types = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = -1, Name = UiStrings.AllTypesText() } };
                // One combo entry is added per pair in RegTypePolicy.AllTypes, using the key as
                // the id and the value as the display name.
                foreach (var kv in RegTypePolicy.AllTypes) types.Add(new ItemEditorLookupItem { Id = kv.Key, Name = kv.Value });
                _cmbType.ItemsSource = types;
                _cmbType.SelectedValue = -1;
                EnableTextSearch(_cmbType);

                var statuses = new List<ItemEditorLookupItem> { new ItemEditorLookupItem { Id = -1, Name = UiStrings.AllStatusesText() } };
                foreach (var kv in RegTypePolicy.AllStatuses) statuses.Add(new ItemEditorLookupItem { Id = kv.Key, Name = kv.Value });
                _cmbStatus.ItemsSource = statuses;
                // The status combo defaults to "all" and, unlike the others, gets no free-text
                // search.
                _cmbStatus.SelectedValue = -1;

                // Runs inside the suppressed block, so the restored selections don't raise filter
                // handling either.
                RestorePreferences();
            }
            finally
            {
                _suppressFilterEvents = false;
            }
        }

        /// <summary>
        /// Runs the query into a DataTable and maps each row to an item, using 0 as the default id
        /// and a default text for the name. Any exception is logged and whatever was collected is
        /// returned, so a failed query leaves the combo with just its "all" entry.
        /// </summary>
        private List<ItemEditorLookupItem> LoadLookupItems(string sql)
        {
            var list = new List<ItemEditorLookupItem>();
            try
            {
                var dt = new DataTable();
                database.GetData(sql, null, dt);
                foreach (DataRow dr in dt.Rows)
                    list.Add(new ItemEditorLookupItem
                    {
                        Id = FormKit.SafeInt(dr, UiStrings.IdColumnName(), 0),
                        Name = FormKit.SafeStr(dr, UiStrings.NameColumnName(), UiStrings.EmptyValueText())
                    });
            }
            catch (Exception ex)
            {
                LogError(ex, UiStrings.FillListOperation());
            }
            return list;
        }

        private void LogError(Exception ex, string operation)
        {
            // Logged under the accounting category with error severity, with the operation name
            // appended to the load-error prefix.
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting,
                UiStrings.LoadErrorPrefix() + operation, UiStrings.ScreenKey(),
                null, UiStrings.LogContextInfo(), null, null, null,
                MelroliaErrorSeverity.Error);
            // The toast is shown only when a toast control exists.
            _toast?.Show(UiStrings.LoadErrorToast(), false);
        }

        /// <summary>تهيئة القائمة للكتابة الحرة مع فتح الاقتراحات عند الكتابة.</summary>
        private static void EnableTextSearch(ComboBox combo)
        {
            // The tag marks a combo that is already set up. Returning early on a tagged or
            // already-editable combo means repeated reloads don't attach duplicate handlers.
            if (combo == null || Equals(combo.Tag, UiStrings.ComboInitTag()) || combo.IsEditable) return;
            combo.Tag = UiStrings.ComboInitTag();
            combo.IsEditable = true;
            // Built-in text search is turned off so WPF does not jump to a matching item while the
            // user types. The dropdown stays open during editing.
            combo.IsTextSearchEnabled = false;
            combo.StaysOpenOnEdit = true;
            // The local flag is captured once per combo. Assigning combo.Text below raises
            // TextChanged again, and the flag stops that nested call from re-assigning.
            bool isUpdatingText = false;
            combo.AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, __) =>
                {
                    // The editable text box is looked up from the template on every change, so
                    // this works once the template has been applied. If it is missing, the text
                    // counts as empty.
                    var editor = combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox;
                    var text = editor?.Text ?? string.Empty;
                    // The suggestion list opens only for non-blank text. Typing spaces alone
                    // leaves it closed.
                    if (!combo.IsDropDownOpen && text.Trim().Length > 0) combo.IsDropDownOpen = true;
                    if (!isUpdatingText && editor != null)
                    {
                        isUpdatingText = true;
                        combo.Text = text;
                        // Puts the caret at the end after the text is reassigned. Typing "ab"
                        // leaves the caret at position 2, so typing continues in place.
                        editor.SelectionStart = text.Length;
                        isUpdatingText = false;
                    }
                }));
            combo.DropDownClosed += (_, __) => combo.IsDropDownOpen = false;
        }

        // ══════ حفظ واستعادة الإعدادات المحلية ══════
        /// <summary>مفتاح تخزين الإعدادات لكل شاشة وكل مستخدم.</summary>
        private static string BuildPrefKey(string suffix)
        {
            // The key is the prefix, the current user id in invariant form, a separator, then the
            // suffix. For user 7 that is prefix + "7" + separator + suffix. If the settings read
            // throws a configuration error, id 0 is used, so that user's preferences go under the
            // user-0 key.
            int userId = 0;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; }
            catch (System.Configuration.ConfigurationErrorsException) { userId = 0; }
            return UiStrings.PrefKeyPrefix() + userId.ToString(System.Globalization.CultureInfo.InvariantCulture) + UiStrings.PrefKeySeparator() + suffix;
        }

        private void SavePreferences()
        {
            try
            {
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                // Type and status are saved as -1 and the user as 0 when no int is selected, which
                // are the same "all" ids the combos use.
                RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(BuildPrefKey(UiStrings.TypePrefKey()), ((_cmbType.SelectedValue is int t ? t : -1)).ToString(invariant));
                RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(BuildPrefKey(UiStrings.StatusPrefKey()), ((_cmbStatus.SelectedValue is int s ? s : -1)).ToString(invariant));
                RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(BuildPrefKey(UiStrings.UserPrefKey()), ((_cmbUser.SelectedValue is int u ? u : 0)).ToString(invariant));
                // Only the span in days is stored, not the dates themselves: a range ten days
                // apart saves 10. It stays -1 unless both pickers have a date, and a "to" date
                // before "from" gives a negative count.
                int intervalDays = -1;
                if (_dpFrom.SelectedDate.HasValue && toDatePicker.SelectedDate.HasValue)
                    intervalDays = (int)(toDatePicker.SelectedDate.Value.Date - _dpFrom.SelectedDate.Value.Date).TotalDays;
                RalveDor.Classes.UserDocumentPrintPreferenceStore.Set(BuildPrefKey(UiStrings.DateIntervalPrefKey()), intervalDays.ToString(invariant));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void RestorePreferences()
        {
            try
            {
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                // Each saved value is parsed with the invariant culture and applied only if the
                // combo holds an item with that id. Otherwise the default set in ReloadLookups
                // stays.
                if (int.TryParse(RalveDor.Classes.UserDocumentPrintPreferenceStore.Get(BuildPrefKey(UiStrings.TypePrefKey()), UiStrings.EmptyValueText()), System.Globalization.NumberStyles.Integer, invariant, out int savedType)
                    && _cmbType.Items.Cast<ItemEditorLookupItem>().Any(x => x.Id == savedType))
                    _cmbType.SelectedValue = savedType;

                if (int.TryParse(RalveDor.Classes.UserDocumentPrintPreferenceStore.Get(BuildPrefKey(UiStrings.StatusPrefKey()), UiStrings.EmptyValueText()), System.Globalization.NumberStyles.Integer, invariant, out int savedStatus)
                    && _cmbStatus.Items.Cast<ItemEditorLookupItem>().Any(x => x.Id == savedStatus))
                    _cmbStatus.SelectedValue = savedStatus;

                if (int.TryParse(RalveDor.Classes.UserDocumentPrintPreferenceStore.Get(BuildPrefKey(UiStrings.UserPrefKey()), UiStrings.EmptyValueText()), System.Globalization.NumberStyles.Integer, invariant, out int savedUser)
                    && _cmbUser.Items.Cast<ItemEditorLookupItem>().Any(x => x.Id == savedUser))
                    _cmbUser.SelectedValue = savedUser;

                // تطبيق مدى التواريخ — القيم محفوظة كـ«عدد الأيام» فقط.
                if (int.TryParse(RalveDor.Classes.UserDocumentPrintPreferenceStore.Get(BuildPrefKey(UiStrings.DateIntervalPrefKey()), UiStrings.EmptyValueText()), System.Globalization.NumberStyles.Integer, invariant, out int savedInterval) && savedInterval >= 0 && savedInterval <= 3660)
                {
                    // The end is today, capped at the picker's last allowed date, and the start is
                    // that end minus the saved days, raised to the first allowed date if needed.
                    // For a 30-day span with no bounds hit, the range is today minus 30 through
                    // today.
                    var today = System.DateTime.Today;
                    if (toDatePicker.DisplayDateEnd.HasValue && today > toDatePicker.DisplayDateEnd.Value) today = toDatePicker.DisplayDateEnd.Value;
                    var from = today.AddDays(-savedInterval);
                    if (_dpFrom.DisplayDateStart.HasValue && from < _dpFrom.DisplayDateStart.Value) from = _dpFrom.DisplayDateStart.Value;
                    // If raising the start pushed it past the end, the end moves up to the start,
                    // giving a single-day range.
                    if (today < from) today = from;
                    _dpFrom.SelectedDate = from;
                    toDatePicker.SelectedDate = today;
                    _viewModel.DateFrom = from;
                    _viewModel.DateTo = today;
                }

                // These run whether or not anything was restored, so the view model matches the
                // combos either way. Type id 0 or higher and user id above 0 become filters, and
                // the "all" ids become null.
                _viewModel.RegType = _cmbType.SelectedValue is int typeId && typeId >= 0 ? (int?)typeId : null;
                _viewModel.UserId = _cmbUser.SelectedValue is int uid && uid > 0 ? (int?)uid : null;
                var statusId = _cmbStatus.SelectedValue is int stat ? stat : -1;
                // StatusText is reset first, so "all" clears an earlier value. Otherwise the
                // status id is turned back into its name from RegTypePolicy.AllStatuses.
                _viewModel.StatusText = null;
                if (statusId >= 0)
                    foreach (var kv in RegTypePolicy.AllStatuses)
                        if (kv.Key == statusId) { _viewModel.StatusText = kv.Value; break; }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidCastException) { }
        }
    }
}
