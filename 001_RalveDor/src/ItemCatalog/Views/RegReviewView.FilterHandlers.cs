/*
 * Drives the filter bar and toolbar of a register review control. Date presets and the filter
 * reset write new values into the filter controls while `_suppressFilterEvents` is raised, then
 * reload once through `RefreshDataAsync`. Small nested handler classes keep a reference to the
 * owning view or to one combo box, so their methods can be attached directly as event handlers.
 * The toolbar handlers mostly forward to methods on the owner. The combo search handlers filter a
 * combo box's default collection view as the user types, and later clear that filter and put back
 * the selected item's name.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RalveDor.AppForms._Regs;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Home.Modern;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Permission;
using Localization2;
using Messages;

namespace ItemCatalog.Views
{
    internal sealed partial class RegReviewView : UserControl
    {
        // =====================================================================
        // الفترات الزمنية الجاهزة
        // =====================================================================
        private async Task LoadPresetAsync(DatePreset preset)
        {
            // Both ends are based on `DateTime.Today`, so they carry no time of day, and the end
            // of the range always starts as today.
            DateTime today = DateTime.Today;
            DateTime to = today;
            DateTime from;
            switch (preset)
            {
                case DatePreset.Today:
                    from = today;
                    break;
                case DatePreset.ThisMonth:
                    from = new DateTime(today.Year, today.Month, 1);
                    break;
                default:
                    // Any preset other than `Today` or `ThisMonth` starts at the earliest date the
                    // from-picker can display, or at January 1 of the current year when it has no
                    // lower bound.
                    from = _dpFrom.DisplayDateStart ?? new DateTime(today.Year, 1, 1);
                    break;
            }

            // Each end is clamped into its picker's display range. For example, if the from-picker
            // starts on the 10th and `ThisMonth` gives the 1st, the start becomes the 10th.
            if (_dpFrom.DisplayDateStart.HasValue && from < _dpFrom.DisplayDateStart.Value)
            {
                from = _dpFrom.DisplayDateStart.Value;
            }
            if (toDatePicker.DisplayDateEnd.HasValue && to > toDatePicker.DisplayDateEnd.Value)
            {
                to = toDatePicker.DisplayDateEnd.Value;
            }
            // The end can fall before the start when the to-picker's upper bound lies before the
            // clamped start; the range then collapses to the single day at from.
            if (to < from)
            {
                to = from;
            }

            // Both pickers change while the flag is raised. The `finally` block clears it even if
            // a setter throws, so an exception cannot leave filter events suppressed.
            _suppressFilterEvents = true;
            try
            {
                _dpFrom.SelectedDate = from;
                toDatePicker.SelectedDate = to;
            }
            finally
            {
                _suppressFilterEvents = false;
            }

            // The refresh runs only after the flag is cleared and both dates are in place, so the
            // new range is loaded in one pass.
            await RefreshDataAsync();
        }

        // =====================================================================
        // إعادة ضبط الفلاتر
        // =====================================================================
        private async Task ResetFiltersAsync()
        {
            // The default dates come from `MelroliaReportDateGuard` for the arguments 0 and null.
            MelroliaReportDateGuard.FiscalDateRange range = MelroliaReportDateGuard.GetDefaultRange(0, null);

            _suppressFilterEvents = true;
            try
            {
                _dpFrom.SelectedDate = range.DefaultFrom;
                toDatePicker.SelectedDate = range.DefaultTo;
                _cmbAccount.Clear();
                // Each list is reset only when it has items, since an empty list has nothing to
                // select. Users and centers go back to value 0, type and status to -1, and the
                // center box is also skipped when it is null or disabled.
                if (_cmbUser.Items.Count > 0)
                {
                    _cmbUser.SelectedValue = 0;
                }
                if (_cmbCenter != null && _cmbCenter.IsEnabled && _cmbCenter.Items.Count > 0)
                {
                    _cmbCenter.SelectedValue = 0;
                }
                if (_cmbType.Items.Count > 0)
                {
                    _cmbType.SelectedValue = -1;
                }
                if (_cmbStatus.Items.Count > 0)
                {
                    _cmbStatus.SelectedValue = -1;
                }
                _txtCode.Text = string.Empty;
            }
            finally
            {
                _suppressFilterEvents = false;
            }

            await RefreshDataAsync();
            // The confirmation toast is shown only after the awaited refresh has finished.
            _toast.Show(MessageTexts.FiltersResetDone(), true);
        }

        // =====================================================================
        // أزرار شريط الأدوات
        // =====================================================================
        private sealed class ExportToolbarHandlers
        {
            /// <summary>
            /// Every handler dereferences `Owner` without a null check, so it must be assigned
            /// before any handler can run.
            /// </summary>
            public RegReviewView Owner;
            public ContextMenu exportMenu;

            internal async void ReloadAsync(object sender, RoutedEventArgs e)
            {
                // As an `async void` handler, an exception thrown by the awaited refresh is raised
                // on the UI context instead of being returned to a caller.
                await Owner.RefreshDataAsync();
            }

            internal void RaiseCloseRequested(object sender, RoutedEventArgs e)
            {
                Owner.CloseRequested?.Invoke(Owner, EventArgs.Empty);
            }

            internal void NewReg(object sender, RoutedEventArgs e)
            {
                Owner.NewReg();
            }

            internal void OpenSelectedRegister(object sender, RoutedEventArgs e)
            {
                // A missing selection, a row of another type or a row without a `Dto` all give 0,
                // which skips the Ctrl path.
                int regHeadId = (Owner._grid.SelectedItem as RegRowViewModel)?.Dto?.RegHeadId ?? 0;
                // With a positive id and Ctrl held, the tree sheet is opened at that register
                // inside the MDI parent. Without Ctrl, or with no MDI parent, control falls
                // through to the plain navigation below, which passes no id.
                if (regHeadId > 0 &&
                    (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // A failed view-permission check ends the handler outright, with no fallback
                    // to the plain navigation.
                    if (!PermissionUI.EnsureCanView(UiStrings.RegsTreeViewKey(), System.Windows.Forms.Form.ActiveForm))
                    {
                        return;
                    }

                    System.Windows.Forms.Form mdiParent = MelroliaMainWindow.CurrentMdiParent;
                    if (mdiParent != null)
                    {
                        FrmTreeSheetJournalWpfHost treeChild = new FrmTreeSheetJournalWpfHost((int?)regHeadId);
                        MelroliaScreenHostPolicy.HostAsMdiChild(mdiParent, treeChild, UiStrings.RegsTreeOpenKey());
                        return;
                    }
                }

                // The modern shell, when present, opens the screen by its navigation key.
                // Otherwise a screen is built through `NavigationRouter` and hosted as an MDI
                // child, and nothing happens when no parent exists or no screen is created.
                IModernHomeHost shell = MelroliaMainWindow.Current as IModernHomeHost;
                if (shell != null)
                {
                    shell.OpenNav(UiStrings.RegsTreeOpenKey());
                    return;
                }

                if (MelroliaMainWindow.CurrentMdiParent != null)
                {
                    System.Windows.Forms.Form screen = NavigationRouter.CreateScreen(UiStrings.RegsTreeOpenKey(), MelroliaMainWindow.CurrentMdiParent);
                    if (screen != null)
                    {
                        MelroliaScreenHostPolicy.HostAsMdiChild(MelroliaMainWindow.CurrentMdiParent, screen, UiStrings.RegsTreeOpenKey());
                    }
                }
            }

            internal void OpenSelectedReg(object sender, RoutedEventArgs e)
            {
                Owner.OpenSelectedReg();
            }

            internal async void MakePermanentAsync(object sender, RoutedEventArgs e)
            {
                await Owner.MakePermanentAsync();
            }

            internal void PrintSelectedReg(object sender, RoutedEventArgs e)
            {
                Owner.PrintSelectedReg();
            }

            internal void ShareCheckedRegs(object sender, RoutedEventArgs e)
            {
                Owner.ShareCheckedRegs();
            }

            internal void ToggleDetails(object sender, RoutedEventArgs e)
            {
                Owner.ToggleDetailsVisibility();
            }

            internal void OpenSelectedAttachments(object sender, RoutedEventArgs e)
            {
                Owner.OpenSelectedAttachments();
            }

            internal async void ExportCurrentPageAsync(object sender, RoutedEventArgs e)
            {
                // The three export handlers differ only in the range passed to `ExportRangeAsync`.
                await Owner.ExportRangeAsync(MelroliaExportRange.CurrentPage);
            }

            internal async void ExportAllMatchesAsync(object sender, RoutedEventArgs e)
            {
                await Owner.ExportRangeAsync(MelroliaExportRange.AllMatches);
            }

            internal async void ExportCheckedAsync(object sender, RoutedEventArgs e)
            {
                await Owner.ExportRangeAsync(MelroliaExportRange.Checked);
            }

            internal void ShowExportMenu(object sender, RoutedEventArgs e)
            {
                // The shared menu is anchored to the export button each time, before it is opened.
                exportMenu.PlacementTarget = Owner._btnExport;
                exportMenu.IsOpen = true;
            }
        }

        // =====================================================================
        // البحث النصي داخل القوائم المنسدلة
        // =====================================================================
        private sealed class ComboSearchHandlers
        {
            /// <summary>
            /// This flag is true while `RestoreSelectedText` writes `combo.Text`, so the
            /// `TextChanged` event this causes is not treated as typing.
            /// </summary>
            public bool isUpdatingText;
            public ComboBox combo;

            internal void OnComboTextChanged(object sender, TextChangedEventArgs e)
            {
                if (isUpdatingText)
                {
                    return;
                }
                // Only text changes made while the combo has keyboard focus start a search.
                if (!combo.IsKeyboardFocusWithin)
                {
                    return;
                }

                ItemEditorLookupItem selected = combo.SelectedItem as ItemEditorLookupItem;
                // When the text equals the selected item's name exactly (ordinal, case-sensitive),
                // it is just showing the selection, so the list stays unfiltered.
                if (selected != null && string.Equals(selected.Name, combo.Text, StringComparison.Ordinal))
                {
                    return;
                }

                SearchTermFilter filter = new SearchTermFilter();
                // Empty or whitespace-only text gives an empty term, which removes the filter and
                // shows every item.
                filter.term = (combo.Text ?? string.Empty).Trim();
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view == null)
                {
                    return;
                }

                // For example, the term "ab" keeps "Cab" and "ABC" but drops "Bca".
                view.Filter = filter.term.Length == 0 ? null : new Predicate<object>(filter.Matches);
                if (!combo.IsDropDownOpen)
                {
                    // Opening is queued at `Background` priority so it runs after the current
                    // input has been handled. `OpenDropDown` checks focus, state and the flag
                    // again, since they may have changed in the meantime.
                    combo.Dispatcher.BeginInvoke(new Action(OpenDropDown), DispatcherPriority.Background);
                }
            }

            internal void OpenDropDown()
            {
                if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen && !isUpdatingText)
                {
                    // An `InvalidOperationException` while opening is swallowed, and the drop-down
                    // stays closed.
                    try
                    {
                        combo.IsDropDownOpen = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            internal void RestoreSelectedText(object sender, EventArgs e)
            {
                // The filter is removed first so the full list is available again. Then the text
                // is rewritten to the selected name; with no selection, the typed text stays as it
                // is.
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view != null)
                {
                    view.Filter = null;
                }

                ItemEditorLookupItem selected = combo.SelectedItem as ItemEditorLookupItem;
                if (selected != null)
                {
                    isUpdatingText = true;
                    try
                    {
                        combo.Text = selected.Name;
                    }
                    finally
                    {
                        isUpdatingText = false;
                    }
                }
            }
        }

        private sealed class SearchTermFilter
        {
            /// <summary>
            /// This is assigned before `Matches` is used; a null term would make `IndexOf` throw.
            /// </summary>
            public string term;

            internal bool Matches(object item)
            {
                ItemEditorLookupItem lookupItem = item as ItemEditorLookupItem;
                // Null items, items that are not lookup items, and items with a null name never
                // match. Otherwise it is a case-insensitive substring test on the name.
                return lookupItem != null && lookupItem.Name != null &&
                       lookupItem.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class SavedFilterMatcher
        {
            /// <summary>
            /// Each matcher compares an item's `Id` with one of the three stored ids. The item must
            /// be non-null, since `Id` is read without a check.
            /// </summary>
            public int savedType;
            public int savedStatus;
            public int savedUser;

            internal bool MatchesType(ItemEditorLookupItem item)
            {
                return item.Id == savedType;
            }

            internal bool MatchesStatus(ItemEditorLookupItem item)
            {
                return item.Id == savedStatus;
            }

            internal bool MatchesUser(ItemEditorLookupItem item)
            {
                return item.Id == savedUser;
            }
        }
    }
}
