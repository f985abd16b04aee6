/*
 * Event handlers for the item editor, each turning a UI event into calls on shared helpers for
 * media, category quick-add, bundles, recipes and unit rows. Bundles and recipes both live in the
 * shared `_compositionVms` list, and each grid's line view is rebound to whichever composition is
 * selected. Edits that change data call `MarkDirtyUnlessSuppressed` before refreshing tab headers
 * and cost views. `_suppressDirty` lets programmatic updates skip the handlers' side effects.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.Partner;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using Localization2;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>
        /// Id and display name pair; `ToString` returns `Name` so list controls show the name.
        /// </summary>
        private sealed class LookupOption
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// Does nothing while `_suppressDirty` is set. Otherwise it removes every occurrence of the
        /// `UiStrings.fJq()` text from each non-blank note, then trims it. Null or whitespace-only
        /// notes are left unchanged.
        /// </summary>
        private void NormalizeUnitNotes(object sender, RoutedEventArgs e)
        {
            if (_suppressDirty)
            {
                return;
            }

            foreach (var r in _unitRows)
            {
                if (!string.IsNullOrWhiteSpace(r.Notes))
                {
                    r.Notes = r.Notes.Replace(UiStrings.fJq(), string.Empty).Trim();
                }
            }
        }

        private void OnIdentityHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Flips the extra identity section between expanded and collapsed. Marking the event
            // handled keeps the click from reaching parent elements.
            ApplyIdentityExtraExpanded(!_identityExtraExpanded);
            e.Handled = true;
        }
        private void OnPickImageClick(object sender, RoutedEventArgs e)
        {
            PickMediaFile();
        }
        private void OnClearImageClick(object sender, RoutedEventArgs e)
        {
            ClearMedia();
        }
        private void OnTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This runs only for user changes, and only once the checkbox exists. A raw material
            // always turns show-in-POS off. Another type turns it on only for a new item not
            // flagged as packaging material, so existing items keep their saved setting.
            if (!_suppressDirty && _chkShowInPos != null)
            {
                int itemType = GetSelectedLookupId(_cmbType, 0);
                if (itemType == ItemTypePolicy.RawMaterial)
                {
                    _chkShowInPos.IsChecked = false;
                }
                else if (_isNewItem && _chkPackagingMaterial?.IsChecked != true)
                {
                    _chkShowInPos.IsChecked = true;
                }
            }

            // Visibility is refreshed even while changes are suppressed, so the layout still
            // matches the type during loading.
            RefreshVisibility();
        }
        private void OnCategoryKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Enter key is handled; every other key passes through untouched.
            if (e.Key != Key.Return)
            {
                return;
            }

            var raw = _cmbCategory.Text ?? string.Empty;
            // When the combo box reports blank text, the text is read from the inner TextBox that
            // raised the key event.
            if (string.IsNullOrWhiteSpace(raw) && e.OriginalSource is TextBox tb)
            {
                raw = tb.Text ?? string.Empty;
            }
            var s = raw.Trim();
            if (string.IsNullOrWhiteSpace(s))
            {
                return;
            }

            // If the typed text matches the selected existing entry (Id > 0), ignoring case, no
            // new category is added. Typing "drinks" while "Drinks" is selected adds nothing.
            if (_cmbCategory.SelectedItem is ItemEditorLookupItem sel && sel.Id > 0 &&
                string.Equals(sel.Name, s, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Handled = true;
            QuickAddCategory(s);
        }
        private void OnCategoryFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus events also fire while focus moves inside the combo box, so the quick-add runs
            // only once focus has fully left it.
            if (_cmbCategory.IsKeyboardFocusWithin)
                return;
            QuickAddCategory(null);
        }
        private void OnAddBundleClick(object sender, RoutedEventArgs e)
        {
            AddComposition(ItemCompositionMode.Bundle);
        }
        private void OnDeleteBundleClick(object sender, RoutedEventArgs e)
        {
            // Removes the selected bundle only after the user confirms. It then refreshes the tab
            // headers and the bundle cost summary.
            if (_bundlesGrid.SelectedItem is ItemEditorCompositionVm vm &&
                MelroliaDialogs.Confirm(this, UiStrings.ibY(), UiStrings.iby(), UiStrings.ibZ(), UiStrings.EnA(), false, true))
            {
                _compositionVms.Remove(vm);
                MarkDirtyUnlessSuppressed();
                RefreshTabHeaders();
                RefreshBundleCostSummary();
            }
        }
        private void OnBundleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection sets `ItemsSource` to null, which empties the lines grid.
            _bundleLinesGrid.ItemsSource = (_bundlesGrid.SelectedItem as ItemEditorCompositionVm)?.Lines;
            RefreshBundleCostSummary();
        }
        private void OnBundleLineAddClick(object sender, RoutedEventArgs e)
        {
            AddBundleLine();
        }
        private void OnBundleLineEditClick(object sender, RoutedEventArgs e)
        {
            PickBundleLineComponent();
        }
        private void OnBundleLineDeleteClick(object sender, RoutedEventArgs e)
        {
            // Both a bundle and one of its lines must be selected before anything is removed.
            if (_bundlesGrid.SelectedItem is ItemEditorCompositionVm vm &&
                _bundleLinesGrid.SelectedItem is ItemEditorCompositionLineVm ln)
            {
                vm.Lines.Remove(ln);
                MarkDirtyUnlessSuppressed();
                RefreshBundleCostSummary();
            }
        }
        private void OnAddRecipeClick(object sender, RoutedEventArgs e)
        {
            AddComposition(ItemCompositionMode.Recipe);
        }
        private void OnDeleteRecipeClick(object sender, RoutedEventArgs e)
        {
            // Works like bundle deletion, but resyncs the recipe cost instead of the bundle
            // summary.
            if (_compositionsGrid.SelectedItem is ItemEditorCompositionVm vm &&
                MelroliaDialogs.Confirm(this, UiStrings.ibz(), UiStrings.iCA(), UiStrings.ibz(), UiStrings.EnA(), false, true))
            {
                _compositionVms.Remove(vm);
                MarkDirtyUnlessSuppressed();
                RefreshTabHeaders();
                SyncRecipeCost(false, false);
            }
        }
        private void OnRecipeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebinds the lines grid to the selected recipe and resyncs its cost. With no
            // selection the grid is emptied.
            _compositionLinesGrid.ItemsSource = (_compositionsGrid.SelectedItem as ItemEditorCompositionVm)?.Lines;
            SyncRecipeCost(false, false);
        }
        private void OnRecipeLineAddClick(object sender, RoutedEventArgs e)
        {
            AddCompositionLine();
        }
        private void OnRecipeLineEditClick(object sender, RoutedEventArgs e)
        {
            PickCompositionLineComponent();
        }
        private void OnRecipeLineRemoveClick(object sender, RoutedEventArgs e)
        {
            if (_compositionsGrid.SelectedItem is ItemEditorCompositionVm vm &&
                _compositionLinesGrid.SelectedItem is ItemEditorCompositionLineVm ln)
            {
                vm.Lines.Remove(ln);
                MarkDirtyUnlessSuppressed();
                // The first argument follows dirty tracking, so while changes are suppressed the
                // resync gets false.
                SyncRecipeCost(!_suppressDirty, false);
            }
        }
        private void OnSyncRecipeCostClick(object sender, RoutedEventArgs e)
        {
            // The explicit button passes true for both flags, unlike the automatic resyncs in this
            // file.
            SyncRecipeCost(true, true);
        }
        private void RefreshAllGrids()
        {
            MarkDirtyUnlessSuppressed();
            RefreshBundleCostSummary();
            SyncRecipeCost(!_suppressDirty, false);
        }

        /// <summary>
        /// Gives the element a uniform margin of 4, places it at the given row, column and span,
        /// adds it to the grid, and returns it for chaining.
        /// </summary>
        private static FrameworkElement PlaceInGrid(
            FrameworkElement element, int row, int col, int span, Grid grid)
        {
            element.Margin = new Thickness(4);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);
            Grid.SetColumnSpan(element, span);
            grid.Children.Add(element);
            return element;
        }
        private void OnImportImageClick(object sender, RoutedEventArgs e) => PickMediaFile();
        private void OnDeleteImageClick(object sender, RoutedEventArgs e) => ClearMedia();

        /// <summary>
        /// A unit row is selectable only if its factor is positive and it is not the row returned
        /// by `FindDefaultUnitRow`. The check compares references, so a factor of 0 or -1 fails,
        /// and so does the default row itself.
        /// </summary>
        private bool IsSelectableUnitRow(ItemEditorUnitRow r)
        {
            if (r.UnitFactor <= 0m) return false;
            return !ReferenceEquals(r, FindDefaultUnitRow());
        }
        /// <summary>
        /// Applies the same rule as `IsSelectableUnitRow`: positive factor and not the default unit
        /// row instance.
        /// </summary>
        private bool IsSelectableUnitRow2(ItemEditorUnitRow r)
        {
            if (r.UnitFactor <= 0m) return false;
            return !ReferenceEquals(r, FindDefaultUnitRow());
        }
    }
}
