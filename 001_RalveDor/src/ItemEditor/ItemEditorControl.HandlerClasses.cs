/*
 * Small nested classes hold the state that the item editor's grid, dialog and combo-box events
 * need, and pass the real work on to methods of the owning control. Most handler objects keep a
 * back-reference to the control plus the column, grid, window or text box they serve. The control
 * creates the unit and store column handlers on first use and sends grid events to them through
 * one-line wrappers. The filter classes each hold one value and expose a predicate method. The
 * save mapping turns the editor's unit, store, composition and scale rows into DTOs, and the items
 * pager applies its page on the dispatcher only if no newer query has started.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RalveDor;
using RalveDor.AppForms.Partner;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using MessageTexts = Messages.MessageTexts;
using UiStrings = Localization2.UiStrings;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>Shared delegates of the grid handlers: no search parameters, and a copy of an alternate barcode.</summary>
        private sealed class PredicateCache
        {
            /// <summary>
            /// One shared instance whose methods are passed as method groups: NoSearchParameters is
            /// the default parameter factory in LoadPage, and CopyAlternateBarcode is the
            /// projection in ToUnitDto.
            /// </summary>
            public static readonly PredicateCache Instance = new PredicateCache();

            /// <summary>
            /// Returns a new empty array on each call, so a query with no search term runs with no
            /// parameters.
            /// </summary>
            public MySqlParameter[] NoSearchParameters()
            {
                return new MySqlParameter[0];
            }

            public ItemUnitAltBarcodeDto CopyAlternateBarcode(ItemUnitAltBarcodeDto x)
            {
                // Builds a new DTO from the five copied fields, so the saved unit's barcode list
                // holds objects separate from the row's Alternates collection.
                return new ItemUnitAltBarcodeDto { BarcodeId = x.BarcodeId, Barcode = x.Barcode, Notes = x.Notes, IsActive = x.IsActive, IsPrimary = x.IsPrimary };
            }
        }

        #region UnitsGrid
        private sealed partial class UnitColumnHandlers
        {
            /// <summary>
            /// Back-reference to the control; every handler here forwards to it or reads its
            /// _suppressDirty and _units.
            /// </summary>
            public ItemEditorControl acum;
            /// <summary>
            /// Both columns are copied from the control's fields when UnitHandlers first creates
            /// this object. Any later reassignment of those fields is not seen here.
            /// </summary>
            public DataGridComboBoxColumn unitCol;
            public DataGridCheckBoxColumn defCol;

            /// <summary>
            /// The button handlers below only forward to the control, which reads its own selected
            /// unit row.
            /// </summary>
            internal void OnAltBarcodesClick(object sender, RoutedEventArgs e)
            {
                acum.EditAlternateBarcodes();
            }

            internal void OnGenerateBarcodeClick(object sender, RoutedEventArgs e)
            {
                acum.GenerateUnitBarcode();
            }

            internal void OnPricingPercentsClick(object sender, RoutedEventArgs e)
            {
                acum.ChangePricingPercents();
            }

            internal void OnUnitCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
            {
                // Only committed edits count. Cancelled edits, and any edit while the control has
                // _suppressDirty set, leave rows untouched and trigger nothing.
                if (acum._suppressDirty || e.EditAction != DataGridEditAction.Commit) return;

                // If the edited item is not an ItemEditorUnitRow, row is null. MarkTouched is
                // skipped, but ClearOtherDefaultUnits and OnUnitCellEdited still receive the null.
                var row = e.Row?.Item as ItemEditorUnitRow;
                row?.MarkTouched();
                // Checking the default-flag column clears the flag on the other rows through the
                // same call SetDefaultRow uses, so a single default unit is kept.
                if (ReferenceEquals(e.Column, defCol)) acum.ClearOtherDefaultUnits(row);

                // The column is copied into a local so that the deferred lambda captures this
                // edit's column rather than the event args.
                var editedColumn = e.Column;
                // CellEditEnding fires before the cell's value is committed to the row. Queuing at
                // Background priority lets OnUnitCellEdited run after the commit and see the new
                // value.
                acum.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => acum.OnUnitCellEdited(row, editedColumn)));

                // This runs at once, so the unit lookup is synced before the deferred
                // OnUnitCellEdited call.
                acum.SyncUnitLookup();
            }

            internal void OnUnitPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
            {
                // Only the unit column gets typing support. Other columns keep their default
                // editing element.
                if (e.Column != unitCol) return;

                if (e.EditingElement is ComboBox cb)
                {
                    // An editable combo lets the user type a unit name. The handler is removed
                    // before it is added, so a reused editing element never ends up with the
                    // handler attached twice.
                    cb.IsEditable = true;
                    cb.KeyUp -= acum.OnUnitComboKeyUp;
                    cb.KeyUp += acum.OnUnitComboKeyUp;
                }
            }

            internal void OnUnitColumnLoaded(object sender, RoutedEventArgs e)
            {
                // Sets the column's source to the control's _units each time the grid loads.
                unitCol.ItemsSource = acum._units;
            }
        }

        private sealed class UnitNameMatcher
        {
            /// <summary>
            /// Only Item2 is compared by MatchesUnitName; Item1 is not read by this class.
            /// </summary>
            public (bool, string) res;

            /// <summary>
            /// Ordinal, case-insensitive equality: "Box" matches "BOX", but " Box" with a leading
            /// space does not. A null name matches only a null Item2.
            /// </summary>
            internal bool MatchesUnitName(ItemEditorLookupItem candidate) =>
                string.Equals(candidate.Name, res.Item2, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region StoresGrid
        private sealed class StoreGridHandlers
        {
            /// <summary>
            /// Back-reference to the control; the store handlers read its _suppressDirty,
            /// _storesGrid and _stores.
            /// </summary>
            public ItemEditorControl Owner;
            public DataGridComboBoxColumn storeCol;

            internal void OnAddStoreRowClick(object sender, RoutedEventArgs e)
            {
                Owner.AddStoreRow();
            }

            internal void OnAddStoreClick(object sender, RoutedEventArgs e)
            {
                // The dialog result is read by position. Item1 must be true and Item3 non-blank,
                // and Item2 becomes the row's StoreId.
                var r = FrmStoreQuickAdd.OpenQuickAdd(null, UiStrings.EmptyValueText());
                if (r.Item1 && !string.IsNullOrWhiteSpace(r.Item3))
                {
                    // The stores cache is marked dirty before LoadLookupSources runs. The new id
                    // is assigned to the row only after the reload.
                    MelroliaCacheInvalidationService.MarkStoresDirty(MessageTexts.StoresCacheReason());
                    Owner.LoadLookupSources();

                    // Only the selected store row gets the new store. With no selection, the store
                    // is still created and the lookups reloaded, but no row changes.
                    var row = Owner._storesGrid.SelectedItem as ItemEditorStoreRow;
                    if (row != null)
                    {
                        row.StoreId = r.Item2;
                        row.MarkTouched();
                    }
                }
            }

            internal void OnStoreRemoveClick(object sender, RoutedEventArgs e)
            {
                Owner.RemoveSelectedStore();
            }

            internal void OnStoreCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
            {
                // Same rule as the unit grid: only committed edits made while dirty tracking is on
                // mark the row touched.
                if (Owner._suppressDirty || e.EditAction != DataGridEditAction.Commit) return;

                (e.Row?.Item as ItemEditorStoreRow)?.MarkTouched();
            }

            internal void OnStorePreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
            {
                // Unlike the unit handler, any combo-box column of the store grid qualifies, not
                // only storeCol.
                if (!(e.Column is DataGridComboBoxColumn)) return;

                if (e.EditingElement is ComboBox cb)
                {
                    // The combo is made editable, and the key-up handler is removed before it is
                    // added, so each editing element has it at most once.
                    cb.IsEditable = true;
                    cb.KeyUp -= Owner.OnStoreComboKeyUp;
                    cb.KeyUp += Owner.OnStoreComboKeyUp;
                }
            }

            internal void OnStoreColumnLoaded(object sender, RoutedEventArgs e)
            {
                // Sets the store column's source to the control's _stores each time the grid
                // loads.
                storeCol.ItemsSource = Owner._stores;
            }
        }

        private sealed class StoreNameMatcher
        {
            /// <summary>
            /// As in UnitNameMatcher, only Item2 is compared, using ordinal case-insensitive
            /// equality.
            /// </summary>
            public (bool, string) res;

            internal bool MatchesStoreName(ItemEditorLookupItem candidate) =>
                string.Equals(candidate.Name, res.Item2, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region Layout helpers
        private sealed class GridPlacementHandlers
        {
            /// <summary>
            /// The Grid that PlaceInGrid adds children to; it must be set before the first call.
            /// </summary>
            public Grid grid;
            public ItemEditorControl Owner;

            /// <summary>
            /// Sets a uniform margin of 4 and the row and column attached properties, adds the
            /// element to the grid and returns the same element so calls can be chained.
            /// </summary>
            internal FrameworkElement PlaceInGrid(FrameworkElement element, int row, int column)
            {
                element.Margin = new Thickness(4);
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                grid.Children.Add(element);
                return element;
            }

            /// <summary>
            /// Both selection handlers re-run UpdateDirectExpenseCheck, so either control can be
            /// wired to it.
            /// </summary>
            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                Owner.UpdateDirectExpenseCheck();
            }

            internal void OnSelectionChangedRefresh(object sender, SelectionChangedEventArgs e)
            {
                Owner.UpdateDirectExpenseCheck();
            }
        }
        #endregion

        #region Composition
        private sealed class CompositionRefresher
        {
            public ItemEditorControl Owner;
            public ItemEditorCompositionVm ViewModel;

            /// <summary>
            /// Dirty marking and tab headers are handled before the cost refresh for every mode.
            /// Bundle mode then refreshes only the bundle cost summary and returns early. Any other
            /// mode syncs the recipe cost, passing true as the first argument only while dirty
            /// tracking is active.
            /// </summary>
            internal void RefreshComposition()
            {
                Owner.MarkDirtyUnlessSuppressed();
                Owner.RefreshTabHeaders();
                if (ViewModel.Mode == ItemCompositionMode.Bundle)
                {
                    Owner.RefreshBundleCostSummary();
                    return;
                }
                Owner.SyncRecipeCost(!Owner._suppressDirty, false);
            }
        }

        private sealed class BundleUnitFilter
        {
            public ItemEditorCompositionVm bundle;

            /// <summary>
            /// Rows whose RowState is Deleted are skipped, so a bundle's parent unit only resolves
            /// to a live unit row.
            /// </summary>
            internal bool MatchesBundleParentUnit(ItemEditorUnitRow candidate) =>
                candidate.RowState != ItemEditRowState.Deleted && candidate.ItemUnitId == bundle.ParentItemUnitId;
        }

        private sealed class CompositionUnitFilter
        {
            public ItemEditorCompositionVm comp;

            /// <summary>
            /// Same rule for any composition: a deleted unit row never matches ParentItemUnitId.
            /// </summary>
            internal bool MatchesCompositionParentUnit(ItemEditorUnitRow candidate) =>
                candidate.RowState != ItemEditRowState.Deleted && candidate.ItemUnitId == comp.ParentItemUnitId;
        }

        private sealed class CompositionLineMapper
        {
            public ItemEditorCompositionVm ViewModel;

            /// <summary>
            /// index is the zero-based position given by Select in ToCompositionDto.
            /// </summary>
            internal ItemCompositionLineDto ToCompositionLineDto(ItemEditorCompositionLineVm line, int index)
            {
                // Bundles carry no waste, so WastePct becomes 0. A stored SortOrder above 0 wins;
                // otherwise the position is used, so the third line with SortOrder 0 gets 3. A
                // free line always gets PricingMode 1, and IsFree is also copied.
                return new ItemCompositionLineDto
                {
                    ComponentItemUnitId = line.ComponentItemUnitId,
                    Qty = line.Qty,
                    WastePct = ViewModel.Mode == ItemCompositionMode.Bundle ? 0m : line.WastePct,
                    SortOrder = line.SortOrder > 0 ? line.SortOrder : index + 1,
                    PricingMode = line.IsFree ? 1 : line.PricingMode,
                    LineDiscountPct = line.LineDiscountPct,
                    LineDiscountValue = line.LineDiscountValue,
                    IsFree = line.IsFree,
                    Notes = line.Notes
                };
            }
        }
        #endregion

        #region Picker dialog
        private sealed class PickerDialogHandlers
        {
            public TextBox txt;
            public ItemEditorControl Owner;
            public DataGrid grid;
            public TextBlock countHint;
            /// <summary>
            /// Restarted on every keystroke. When it ticks, it calls reload, the action supplied
            /// when the dialog was built.
            /// </summary>
            public DispatcherTimer pickerDebounce;
            public Action reload;
            public Window win;

            internal void LoadPickerItems()
            {
                try
                {
                    // Searches with the raw text box contents, untrimmed. The returned table's
                    // default view becomes the grid's source.
                    DataTable table = Owner.SearchComponents(txt.Text);
                    grid.ItemsSource = table.DefaultView;
                    // At 200 or more rows, the limit hint replaces the count. With 37 rows, the
                    // hint is "37" followed by the count suffix.
                    countHint.Text = table.Rows.Count >= 200
                        ? MessageTexts.PickerLimitHint()
                        : table.Rows.Count.ToString() + MessageTexts.PickerCountSuffix();
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and the hint shows a failure text. The grid
                    // keeps whatever rows it showed before.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                        MessageTexts.PickerLoadErrorOperation(), UiStrings.ItemEditorSource(), null,
                        MessageTexts.PickerLoadErrorDetail(), null, null, null, MelroliaErrorSeverity.Error);
                    countHint.Text = MessageTexts.PickerLoadFailedHint();
                }
            }

            internal void OnDebounceTick(object sender, EventArgs e)
            {
                // The timer is stopped first so each burst of typing gives a single tick, not a
                // repeating reload.
                pickerDebounce.Stop();
                reload();
            }

            internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                // Stop then Start restarts the interval, so quick typing causes one reload after
                // the last keystroke.
                pickerDebounce.Stop();
                pickerDebounce.Start();
            }

            internal void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // A double-click on a result accepts the dialog the same way OK does. DialogResult
                // is set before Close so the caller sees true.
                win.DialogResult = true;
                win.Close();
            }

            internal void OnOkClick(object sender, RoutedEventArgs e)
            {
                win.DialogResult = true;
                win.Close();
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                // Cancel reports false; the caller reads the selection only on a true result.
                win.DialogResult = false;
                win.Close();
            }
        }
        #endregion

        #region ScalesGrid
        private sealed class ScaleGridHandlers
        {
            public ItemEditorControl Owner;
            public DataGridComboBoxColumn profCol;

            internal void OnAddScaleClick(object sender, RoutedEventArgs e)
            {
                // A unit or scale profile is preselected only when exactly one exists; otherwise
                // its id stays 0. The unit count covers every row in _unitRows, whatever its
                // RowState. New rows start active and accept scale labels.
                Owner._scaleRows.Add(new ItemEditorScaleRow
                {
                    ItemUnitId = Owner._unitRows.Count == 1 ? Owner._unitRows[0].ItemUnitId : 0,
                    ScaleProfileId = Owner._scaleProfiles.Count == 1 ? Owner._scaleProfiles[0].Id : 0,
                    IsActive = true,
                    AcceptScaleLabel = true
                });
            }

            internal void OnRemoveScaleClick(object sender, RoutedEventArgs e)
            {
                // Nothing happens when no scale row is selected.
                if (Owner._scaleGrid.SelectedItem is ItemEditorScaleRow row)
                    Owner._scaleRows.Remove(row);
            }

            internal void OnProfileColumnLoaded(object sender, RoutedEventArgs e)
            {
                // Sets the profile column's source to the control's _scaleProfiles each time the
                // grid loads.
                profCol.ItemsSource = Owner._scaleProfiles;
            }
        }
        #endregion

        #region Shared autocomplete
        private sealed class ComboSearchHandlers
        {
            /// <summary>
            /// Set while OnComboLostFocus writes the text itself, so OnComboTextChanged and
            /// OpenDropDown ignore that change.
            /// </summary>
            public bool isUpdatingText;
            public ComboBox combo;

            internal void OnComboTextChanged(object sender, TextChangedEventArgs e)
            {
                if (isUpdatingText) return;
                // Text changes that arrive without keyboard focus inside the combo do not filter
                // or open the list.
                if (!combo.IsKeyboardFocusWithin) return;

                var selected = combo.SelectedItem as ItemEditorLookupItem;
                // If the text equals the selected item's name exactly (ordinal), the change came
                // from a selection, and the filter is left alone.
                if (selected != null && string.Equals(selected.Name, combo.Text, StringComparison.Ordinal)) return;

                string term = (combo.Text ?? string.Empty).Trim();
                // GetDefaultView returns the one default view per collection. Any other control
                // showing the same collection through its default view sees this filter until it
                // is cleared on lost focus.
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view == null) return;

                // The term is trimmed. An empty term removes the filter; otherwise the filter
                // keeps items whose name contains the term, ignoring case. So "ox" keeps "Box" and
                // "OXFORD", and items with a null name are hidden.
                view.Filter = term.Length == 0
                    ? null
                    : new Predicate<object>(o =>
                    {
                        var item = o as ItemEditorLookupItem;
                        return item != null && item.Name != null &&
                               item.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                    });

                // Opening is queued at Background priority so the text change finishes first.
                // OpenDropDown checks focus, open state and isUpdatingText again because they may
                // have changed by then.
                if (!combo.IsDropDownOpen)
                    combo.Dispatcher.BeginInvoke(new Action(OpenDropDown), DispatcherPriority.Background);
            }

            internal void OpenDropDown()
            {
                if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen && !isUpdatingText)
                {
                    try
                    {
                        // An InvalidOperationException while opening is caught, and the drop-down
                        // simply stays closed.
                        combo.IsDropDownOpen = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            internal void OnComboLostFocus(object sender, EventArgs e)
            {
                // Leaving the combo always clears the filter, so the full list is back the next
                // time it opens.
                ICollectionView view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view != null)
                    view.Filter = null;

                // With a selection, the text is reset to that item's name; with none, the typed
                // text stays as it is. The try/finally guarantees isUpdatingText is cleared even
                // if setting Text throws.
                var selected = combo.SelectedItem as ItemEditorLookupItem;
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

        private sealed class AccountIdFilter
        {
            public int accountId;

            /// <summary>
            /// Exact id match; the account id is fixed when the filter object is created.
            /// </summary>
            internal bool MatchesAccountId(ItemEditorLookupItem candidate) => candidate.Id == accountId;
        }
        #endregion

        #region Items list paging
        private sealed class ItemsPageLoader
        {
            /// <summary>
            /// All fields are set per request. generation is the control's query counter at that
            /// moment, and LoadPage compares it again before touching the UI.
            /// </summary>
            public string term;
            public bool includeAltBarcodes;
            public int pageIndex;
            public ItemEditorControl Owner;
            public int generation;

            internal void LoadPage()
            {
                try
                {
                    // With no term, the filter text is empty and no parameters are sent, so the
                    // queries cover all items.
                    string filter = UiStrings.EmptyValueText();
                    Func<MySqlParameter[]> parameters = PredicateCache.Instance.NoSearchParameters;
                    if (term.Length > 0)
                    {
                        // The term is escaped for LIKE before wildcards are added. The contains
                        // parameter gets a wildcard on both sides, and the prefix parameter gets
                        // one at the end only. The alternate-barcode clause is added only when
                        // includeAltBarcodes is set.
                        string escapedTerm = FormKit.EscapeLike(term);
                        filter = string.Concat(MessageTexts.ItemsSearchFilter(),
                            includeAltBarcodes ? MessageTexts.ItemsAltBarcodeFilter() : UiStrings.EmptyValueText());
                        // parameters is a factory called once per query, so the count query and
                        // the page query each get their own parameter objects.
                        parameters = () => new[]
                        {
                            new MySqlParameter(UiStrings.ItemsContainsParam(),
                                UiStrings.LikeWildcard() + escapedTerm + UiStrings.LikeWildcard()),
                            new MySqlParameter(UiStrings.ItemsPrefixParam(), escapedTerm + UiStrings.LikeWildcard())
                        };
                    }

                    var db = new DatabaseAccess();
                    object count = db.ExecuteScalar(string.Concat(MessageTexts.ItemsCountQueryHead(),
                        filter.Length > 0 ? filter : UiStrings.EmptyValueText(), UiStrings.CountQuerySuffix()), parameters());
                    // A null scalar counts as 0 rows.
                    int total = Convert.ToInt32(count ?? 0);
                    // Integer division gives the last zero-based page. With a page size of 50, a
                    // total of 120 gives 119 / 50 = 2. A total of 0 gives -1 / 50 = 0, and the Max
                    // keeps it at 0.
                    int lastPage = Math.Max(0, (total - 1) / ItemsPageSize);
                    // The requested index is clamped into 0..lastPage. A page beyond the end after
                    // the results shrink shows the last page instead, and a negative index shows
                    // the first.
                    int page = Math.Max(0, Math.Min(pageIndex, lastPage));
                    var table = new DataTable();
                    // Format arguments are the item-name expression, the filter, the row limit and
                    // the offset. For page 2 with a page size of 50, the offset is 100.
                    db.GetData(string.Format(MessageTexts.ItemsPageQueryFormat(),
                        RalveDor.Item.EffectiveItemNameSql(UiStrings.ItemTableAlias()), filter, ItemsPageSize, page * ItemsPageSize),
                        parameters(), table);

                    // Only UI updates are queued to the dispatcher; the database work above runs
                    // on the calling thread.
                    Owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // If another query has moved the control's generation on, this result is
                        // stale and is dropped without touching any state.
                        if (generation != Owner._itemsQueryGeneration) return;

                        Owner._itemsTotalCount = total;
                        Owner._itemsPageIndex = page;
                        Owner._itemsTable = table;
                        Owner._itemsGrid.ItemsSource = table.DefaultView;
                        // The page count is rounded up and kept at least 1. A total of 120 with a
                        // page size of 50 gives 3 pages, and 0 items still shows page 1 of 1.
                        int pageCount = Math.Max(1, (total + ItemsPageSize - 1) / ItemsPageSize);
                        Owner._statusText.Text = term.Length > 0
                            ? MessageTexts.ItemsFoundPrefix() + total.ToString(UiStrings.CountFormat()) + UiStrings.SearchResultSuffix()
                            : MessageTexts.ItemsTotalPrefix() + total.ToString(UiStrings.CountFormat());
                        Owner._pageInfoText.Text = UiStrings.PageLabel() + (page + 1).ToString(UiStrings.CountFormat())
                            + UiStrings.PageOfSeparator() + pageCount.ToString(UiStrings.CountFormat());
                        // On the first page, First and Previous are disabled; on the last page,
                        // Next and Last are. A single page disables all four.
                        bool isFirst = page <= 0;
                        bool isLast = page >= pageCount - 1;
                        Owner._btnPageFirst.IsEnabled = !isFirst;
                        Owner._btnPagePrev.IsEnabled = !isFirst;
                        Owner._btnPageNext.IsEnabled = !isLast;
                        Owner._btnPageLast.IsEnabled = !isLast;
                    }));
                }
                catch (Exception ex)
                {
                    // The search term is included in the logged detail. The status update is
                    // queued separately and is subject to the same generation check.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory,
                        MessageTexts.ItemsLoadErrorOperation(), UiStrings.ItemEditorSource(), null,
                        string.Concat(MessageTexts.ItemsLoadErrorDetailPrefix(), term, UiStrings.TermSuffix()),
                        null, null, null, MelroliaErrorSeverity.Error);
                    Owner.Dispatcher.BeginInvoke(new Action(UpdateStatus));
                }
            }

            internal void UpdateStatus()
            {
                // A failure from an outdated query does not overwrite the status of a newer one.
                if (generation != Owner._itemsQueryGeneration) return;
                Owner._statusText.Text = MessageTexts.ItemsLoadFailedStatus();
            }
        }
        #endregion

        #region Lookup filters
        private sealed class StoreRowUnitFilter
        {
            public ItemEditorUnitRow row;

            /// <summary>
            /// Matches store rows belonging to the unit row's ItemUnitId, read at call time.
            /// </summary>
            internal bool MatchesRowUnit(ItemEditorStoreRow candidate) => candidate.ItemUnitId == row.ItemUnitId;
        }

        private sealed class UnitLookupFilter
        {
            public ItemEditorControl Owner;
            public int Index;

            /// <summary>
            /// The lookup entry is read from _unitRowsLookup[Index] on every call. The index must
            /// be in range while the predicate runs, and the match uses the entry currently at that
            /// position.
            /// </summary>
            internal bool MatchesUnitLookupAtIndex(ItemEditorLookupItem candidate) =>
                candidate.Id == Owner._unitRowsLookup[Index].Id;
        }

        private sealed class UnitIdLookupFilter
        {
            public ItemEditorUnitRow UnitRow;

            /// <summary>
            /// Reads UnitRow.UnitId at call time, so a change to the row between calls changes what
            /// matches.
            /// </summary>
            internal bool MatchesRowUnitId(ItemEditorLookupItem candidate) => candidate.Id == UnitRow.UnitId;
        }

        private sealed class LookupItemFilter
        {
            public ItemEditorLookupItem Item;

            internal bool MatchesItemId(ItemEditorLookupItem candidate) => candidate.Id == Item.Id;
        }

        private sealed class LookupIdFilter
        {
            public int Id;

            /// <summary>
            /// Unlike the other filters, this one returns false for a null candidate instead of
            /// dereferencing it.
            /// </summary>
            internal bool MatchesLookupId(ItemEditorLookupItem candidate) => candidate != null && candidate.Id == Id;
        }

        private sealed class UnitIdFilter
        {
            public int unitId;

            internal bool MatchesUnitIdRow(ItemEditorUnitRow candidate) => candidate.UnitId == unitId;
        }

        private sealed partial class DefaultNameFilter
        {
            public string defaultName;

            /// <summary>
            /// The candidate's name is trimmed, with null replaced by the empty-value text.
            /// defaultName is compared as given, without trimming and ignoring case.
            /// </summary>
            internal bool MatchesDefaultName(ItemEditorLookupItem candidate) =>
                string.Equals((candidate.Name ?? UiStrings.EmptyValueText()).Trim(), defaultName, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region Alternate barcodes dialog
        private sealed class AltBarcodeDialogHandlers
        {
            public TextBox txtNew;
            public ObservableCollection<ItemUnitAltBarcodeDto> list;
            public DataGrid grid;
            public ItemEditorControl Owner;
            public Window win;

            internal void OnAddBarcodeClick(object sender, RoutedEventArgs e)
            {
                // Input is trimmed, and blank input is ignored. No duplicate check is made here,
                // so the same code can be added twice. New entries are active, and BarcodeId and
                // IsPrimary keep their defaults.
                string barcode = (txtNew.Text ?? UiStrings.EmptyValueText()).Trim();
                if (barcode.Length == 0) return;

                list.Add(new ItemUnitAltBarcodeDto { Barcode = barcode, IsActive = true });
                txtNew.Clear();
            }

            internal void OnBarcodeGridKeyDown(object sender, KeyEventArgs e)
            {
                // Delete removes the selected barcode from the list. Handled is set so the grid
                // does not process the key itself.
                if (e.Key == Key.Delete)
                {
                    if (grid.SelectedItem is ItemUnitAltBarcodeDto selected)
                    {
                        list.Remove(selected);
                        e.Handled = true;
                    }
                }
            }

            internal void OnSaveClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    // A pending row edit is committed first, so a cell still being edited reaches
                    // the list before the dialog closes.
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch (Exception ex)
                {
                    // If the commit throws, the error is logged and a warning is shown. The dialog
                    // stays open, and DialogResult is never set.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                        MessageTexts.AltBarcodeSaveErrorOperation(), UiStrings.ItemEditorSource(),
                        UiStrings.AltBarcodeOperation(), MessageTexts.AltBarcodeSaveErrorDetail(),
                        null, null, null, MelroliaErrorSeverity.Error);
                    MelroliaDialogs.Warn(Owner, UiStrings.AltBarcodeWarnTitle(), MessageTexts.AltBarcodeWarnText(), null);
                    return;
                }
                win.DialogResult = true;
                win.Close();
            }

            internal void OnDialogCancelClick(object sender, RoutedEventArgs e)
            {
                // Cancel reports false and closes the dialog.
                win.DialogResult = false;
                win.Close();
            }
        }
        #endregion

        #region Save mapping
        private sealed class UnitDtoMapper
        {
            public ItemEditorControl Owner;
            /// <summary>
            /// Keys already present; IsNewScaleKey is true for any key not in this set.
            /// </summary>
            public HashSet<string> currentScaleKeys;
            public Func<string, bool> KeyFilter;

            /// <summary>
            /// The unit name comes from _units by UnitId, falling back to the row's own UnitName
            /// when no match is found. The primary barcode is trimmed, and null texts are replaced
            /// by the empty-value text. A negative warranty becomes 0, for example -3 becomes 0.
            /// Alternate barcodes are copied through PredicateCache.
            /// </summary>
            internal ItemUnitDto ToUnitDto(ItemEditorUnitRow u)
            {
                return new ItemUnitDto
                {
                    ItemUnitId = u.ItemUnitId,
                    RowState = u.RowState,
                    UnitId = u.UnitId,
                    UnitName = Owner._units.FirstOrDefault(x => x.Id == u.UnitId)?.Name ?? u.UnitName,
                    PrimaryBarcode = (u.PrimaryBarcode ?? UiStrings.EmptyValueText()).Trim(),
                    UnitFactor = u.UnitFactor,
                    PurPrice = u.PurPrice,
                    SalePrice1 = u.SalePrice1,
                    SalePrice2 = u.SalePrice2,
                    SalePrice3 = u.SalePrice3,
                    SalePrice4 = u.SalePrice4,
                    Color = u.Color ?? UiStrings.EmptyValueText(),
                    Size = u.Size ?? UiStrings.EmptyValueText(),
                    IsDefault = u.IsDefault,
                    TracksSerial = u.TracksSerial,
                    SerialRequiredOnIn = u.SerialRequiredOnIn,
                    SerialRequiredOnOut = u.SerialRequiredOnOut,
                    WarrantyMonths = Math.Max(0, u.WarrantyMonths),
                    Notes = u.Notes ?? UiStrings.EmptyValueText(),
                    AlternateBarcodes = u.Alternates.Select(PredicateCache.Instance.CopyAlternateBarcode).ToList()
                };
            }

            internal bool IsNewScaleKey(string key) => !currentScaleKeys.Contains(key);
        }
        #endregion

        #region Measure fields
        private sealed class EventHandlers
        {
            public ItemEditorControl Owner;
            /// <summary>
            /// The Grid that PlaceInGridWithSpan adds children to.
            /// </summary>
            public Grid grid;

            /// <summary>
            /// Both routed handlers re-run UpdateBodyVisibility, so either toggle can be wired to
            /// it.
            /// </summary>
            internal void OnRoutedA(object sender, RoutedEventArgs e)
            {
                Owner.UpdateBodyVisibility();
            }

            internal void OnRoutedB(object sender, RoutedEventArgs e)
            {
                Owner.UpdateBodyVisibility();
            }

            /// <summary>
            /// Same placement as PlaceInGrid, plus a column span. The default span of 1 covers a
            /// single column.
            /// </summary>
            internal FrameworkElement PlaceInGridWithSpan(FrameworkElement element, int row, int column, int span = 1)
            {
                element.Margin = new Thickness(4);
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                Grid.SetColumnSpan(element, span);
                grid.Children.Add(element);
                return element;
            }

            internal void OnKindSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                Owner.UpdateKindDependentFields();
            }

            internal void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                Owner.ApplyPresetToFields();
            }

            internal void OnTextA(object sender, TextChangedEventArgs e)
            {
                Owner.UpdateKindDependentFields();
            }

            internal void OnTextB(object sender, TextChangedEventArgs e)
            {
                Owner.UpdateKindDependentFields();
            }

            internal void OnMsTextChanged(object sender, TextChangedEventArgs e)
            {
                // While _msBinding is set, the measure summary is not recomputed for each field,
                // so only changes outside that window update it. The other summary handlers below
                // follow the same rule.
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnPerPieceChecked(object sender, RoutedEventArgs e)
            {
                // Checking per-piece makes the per-piece box editable. Unchecking makes it
                // read-only again and recomputes the fields that depend on the kind.
                Owner._msPerPiece.IsReadOnly = false;
            }

            internal void OnPerPieceUnchecked(object sender, RoutedEventArgs e)
            {
                Owner._msPerPiece.IsReadOnly = true;
                Owner.UpdateKindDependentFields();
            }

            internal void OnTextChangedB(object sender, TextChangedEventArgs e)
            {
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnTextChangedC(object sender, TextChangedEventArgs e)
            {
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnTextChangedD(object sender, TextChangedEventArgs e)
            {
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnSelectionChangedB(object sender, SelectionChangedEventArgs e)
            {
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnInventoryBaseChecked(object sender, RoutedEventArgs e)
            {
                // The base selection is set before SaveUnitsAndPrices runs, so the save sees the
                // new value.
                Owner._msInventoryBase.SelectedValue = 1;
                Owner.SaveUnitsAndPrices(true);
            }

            internal void OnRoutedC(object sender, RoutedEventArgs e)
            {
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnRoutedD(object sender, RoutedEventArgs e)
            {
                if (!Owner._msBinding) Owner.UpdateMeasureSummary();
            }

            internal void OnApplyClick(object sender, RoutedEventArgs e)
            {
                Owner.SaveUnitsAndPrices(true);
            }

            internal void OnConfirmPacksClick(object sender, RoutedEventArgs e)
            {
                // Forwards to the control, which handles the confirmation.
                Owner.ConfirmLegacyPacks();
            }
        }
        #endregion
    }

    internal sealed partial class ItemEditorControl
    {
        // The unit and store grid columns the editor sections build, and the grid events routed to
        // the column handlers above (made on first use, once the columns exist).
        private DataGridComboBoxColumn unitCol;
        private DataGridCheckBoxColumn defCol;
        private DataGridComboBoxColumn storeCol;
        // Whether the last item-list query had more rows.
        private bool _itemsHasMoreRows;
        /// <summary>
        /// Both handler objects are created on first use of UnitHandlers or StoreHandlers, then
        /// reused for every later event.
        /// </summary>
        private UnitColumnHandlers _unitColumnHandlers;
        private StoreGridHandlers _storeGridHandlers;

        /// <summary>
        /// The column fields are copied when the handler is first created, so unitCol and defCol
        /// must be assigned before the first unit grid event reaches this property.
        /// </summary>
        private UnitColumnHandlers UnitHandlers =>
            _unitColumnHandlers ?? (_unitColumnHandlers = new UnitColumnHandlers { acum = this, unitCol = unitCol, defCol = defCol });

        /// <summary>
        /// Likewise, storeCol must be set before the first store grid event creates this handler.
        /// </summary>
        private StoreGridHandlers StoreHandlers =>
            _storeGridHandlers ?? (_storeGridHandlers = new StoreGridHandlers { Owner = this, storeCol = storeCol });

        /// <summary>
        /// The grid events are wired to these wrappers, which pass sender and args unchanged to the
        /// handler objects.
        /// </summary>
        private void OnUnitsCellEditEnding(object sender, DataGridCellEditEndingEventArgs e) => UnitHandlers.OnUnitCellEditEnding(sender, e);
        private void OnUnitsPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e) => UnitHandlers.OnUnitPreparingCellForEdit(sender, e);
        private void OnUnitsGridLoaded(object sender, RoutedEventArgs e) => UnitHandlers.OnUnitColumnLoaded(sender, e);
        private void OnStoresCellEditEnding(object sender, DataGridCellEditEndingEventArgs e) => StoreHandlers.OnStoreCellEditEnding(sender, e);
        private void OnStoresPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e) => StoreHandlers.OnStorePreparingCellForEdit(sender, e);
        private void OnStoresGridLoaded(object sender, RoutedEventArgs e) => StoreHandlers.OnStoreColumnLoaded(sender, e);

        /// <summary>Applies the pricing percents to the sale prices of every unit row.</summary>
        private void ApplyPercentToAllSales()
        {
            // Every row in _unitRows is repriced, whatever its RowState.
            foreach (var row in _unitRows)
                ApplyPercentPricing(row);
        }

        // Save mapping of the editor rows to the aggregate's DTOs (units through UnitDtoMapper,
        // composition lines through CompositionLineMapper).
        private ItemUnitDto ToUnitDto(ItemEditorUnitRow r)
        {
            // A new mapper is made per row. Only Owner is set, which is all ToUnitDto reads.
            return new UnitDtoMapper { Owner = this }.ToUnitDto(r);
        }

        /// <summary>
        /// Copies the store row field by field, keeping both OpeningQty and OriginalOpeningQty
        /// along with the row's RowState.
        /// </summary>
        private static ItemStoreLevelDto ToStoreDto(ItemEditorStoreRow r)
        {
            return new ItemStoreLevelDto
            {
                StoreId = r.StoreId,
                ItemUnitId = r.ItemUnitId,
                OpeningQty = r.OpeningQty,
                OriginalOpeningQty = r.OriginalOpeningQty,
                CurrentQty = r.CurrentQty,
                MinQty = r.MinQty,
                MaxQty = r.MaxQty,
                ReorderQty = r.ReorderQty,
                RowState = r.RowState
            };
        }

        /// <summary>
        /// One line mapper serves all lines of this composition, so each line sees the same Mode
        /// for its WastePct rule. HeaderNotes is saved as the DTO's Notes.
        /// </summary>
        private static ItemCompositionDto ToCompositionDto(ItemEditorCompositionVm c)
        {
            var lineMapper = new CompositionLineMapper { ViewModel = c };
            return new ItemCompositionDto
            {
                Mode = c.Mode,
                CompositionId = c.CompositionId,
                ParentItemUnitId = c.ParentItemUnitId,
                Name = c.Name,
                OutputQty = c.OutputQty,
                SaleVariantCode = c.SaleVariantCode,
                SaleVariantBarcode = c.SaleVariantBarcode,
                BundleSalePrice = c.BundleSalePrice,
                PickerCaption = c.PickerCaption,
                IsActive = c.IsActive,
                Notes = c.HeaderNotes,
                Lines = c.Lines.Select((line, index) => lineMapper.ToCompositionLineDto(line, index)).ToList()
            };
        }

        /// <summary>
        /// Copies the scale row field by field, with no defaults or trimming.
        /// </summary>
        private static ItemScaleSettingDto ToScaleDto(ItemEditorScaleRow r)
        {
            return new ItemScaleSettingDto
            {
                ItemUnitId = r.ItemUnitId,
                ScaleProfileId = r.ScaleProfileId,
                ScalePlu = r.ScalePlu,
                LabelPrintName = r.LabelPrintName,
                AcceptScaleLabel = r.AcceptScaleLabel,
                AllowManualSale = r.AllowManualSale,
                PreventMergeLines = r.PreventMergeLines,
                PriceSource = r.PriceSource,
                IsActive = r.IsActive,
                Notes = r.Notes
            };
        }

        // Filters of the bundles and recipes views: a recipe is the Recipe mode, everything else a bundle.
        private static bool IsBundleComposition(object o) => o is ItemEditorCompositionVm c && c.Mode != ItemCompositionMode.Recipe;
        /// <summary>
        /// Any mode other than Recipe counts as a bundle, so each composition shows in exactly one
        /// of the two views. Objects that are not composition view models show in neither.
        /// </summary>
        private static bool IsRecipeComposition(object o) => o is ItemEditorCompositionVm c && c.Mode == ItemCompositionMode.Recipe;

        /// <summary>Makes the selected unit the default one; the others lose the flag.</summary>
        private void SetDefaultRow()
        {
            // With no selected unit row, nothing changes. Otherwise the row is flagged and touched
            // before the other rows are cleared, through the same call used when the default
            // column is edited.
            var row = _unitsGrid.SelectedItem as ItemEditorUnitRow;
            if (row == null) return;
            row.IsDefault = true;
            row.MarkTouched();
            ClearOtherDefaultUnits(row);
        }
    }
}
