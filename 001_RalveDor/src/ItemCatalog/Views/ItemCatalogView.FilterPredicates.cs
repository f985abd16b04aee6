using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views
{
    internal sealed partial class ItemCatalogView : UserControl
    {
        /// <summary>
        /// Each static delegate field starts out null and is filled on first use from the matching
        /// method on Instance, as in the rows-toggle handler, so one delegate per predicate is
        /// created and reused across calls.
        /// </summary>
        [Serializable]
        private sealed class FilterPredicates
        {
            public static Func<ItemCatalogRowVm, bool> UnselectedRowFilter;

            public static Func<ItemCatalogRowVm, bool> SelectedRowFilter;

            public static Func<CatalogUnitDetailDto, string> UnitLabelSelector;

            public static Func<CatalogLookupItem, bool> DefaultItemFilter;

            public static Func<CatalogLookupItem, ItemEditorLookupItem> EditorItemSelector;

            public static Func<ItemCatalogRowVm, decimal> CurrentQuantitySelector;

            public static Func<ItemCatalogRowVm, decimal> TotalCostSelector;

            public static Func<int, bool> PositiveIdFilter;

            public static Func<InspectorBarcodeDto, bool> NonPrimaryBarcodeFilter;

            public static Func<InspectorBarcodeDto, bool> NonPrimaryBarcodeAltFilter;

            public static Func<InspectorStoreBalanceDto, bool> PreferredBalanceFilter;

            public static Func<int, bool> PositiveCountFilter;

            /// <summary>
            /// Shared instance whose methods back the cached delegate fields; the class holds no
            /// instance state, so a single object serves every caller.
            /// </summary>
            public static readonly FilterPredicates Instance = new FilterPredicates();

            public FilterPredicates()
            {
            }

            internal bool IsUnselectedRow(ItemCatalogRowVm x)
            {
                return !x.IsSelected;
            }

            internal bool IsSelectedRow(ItemCatalogRowVm x)
            {
                return x.IsSelected;
            }

            /// <summary>
            /// Joins unit name, formatted factor, primary barcode and formatted first sale price
            /// with dashes; a null, empty or whitespace-only barcode shows as a dash, so a unit
            /// "Box" with no barcode gives "[Box] ×", the formatted factor, then " — — — " and the
            /// formatted price.
            /// </summary>
            internal string BuildUnitLabel(CatalogUnitDetailDto u)
            {
                return "[" + u.UnitName + "] ×" + ItemCatalogView.FormatQuantity(u.UnitFactor) + " — " + ((!string.IsNullOrWhiteSpace(u.PrimaryBarcode)) ? u.PrimaryBarcode : "—") + " — " + ItemCatalogView.FormatPrice(u.SalePrice1);
            }

            internal bool IsDefaultItem(CatalogLookupItem x)
            {
                return x.IsDefault;
            }

            /// <summary>
            /// Copies only Id and Name into a new editor item; any other fields of the lookup item
            /// are dropped.
            /// </summary>
            internal ItemEditorLookupItem ToEditorItem(CatalogLookupItem x)
            {
                return new ItemEditorLookupItem
                {
                    Id = x.Id,
                    Name = x.Name
                };
            }

            internal decimal GetCurrentQuantity(ItemCatalogRowVm x)
            {
                return x.CurrentQuantity;
            }

            internal decimal GetTotalCost(ItemCatalogRowVm x)
            {
                return x.TotalCost;
            }

            internal bool IsPositiveId(int x)
            {
                return x > 0;
            }

            internal bool IsNotPrimaryBarcode(InspectorBarcodeDto b)
            {
                return !b.IsPrimary;
            }

            /// <summary>
            /// Same test as IsNotPrimaryBarcode, backing its own cached delegate field.
            /// </summary>
            internal bool IsNotPrimaryBarcodeAlt(InspectorBarcodeDto b)
            {
                return !b.IsPrimary;
            }

            /// <summary>
            /// Keeps a balance whenever its quantity is not zero, negative included, and falls back
            /// to the preferred flag only at exactly zero: quantity -3 gives true, quantity 0 and
            /// not preferred gives false.
            /// </summary>
            internal bool HasStockOrPreferred(InspectorStoreBalanceDto b)
            {
                if (!(b.Quantity != 0m))
                {
                    return b.IsPreferred;
                }
                return true;
            }

            internal bool IsPositiveCount(int x)
            {
                return x > 0;
            }
        }

        /// <summary>
        /// Carries the page number captured when the handler object is built, so each attached
        /// handler reloads its own page; owner and capturedPage must be set before the event can
        /// fire.
        /// </summary>
        private sealed class PageLoadHandlers
        {
            public int capturedPage;

            public ItemCatalogView owner;

            public PageLoadHandlers()
            {
            }

            /// <summary>
            /// Being async void, the awaited load returns nothing to the raiser, and an exception
            /// from it is raised on the UI synchronization context rather than to the caller.
            /// </summary>
            internal async void HandlePageChanged(object _, RoutedEventArgs __)
            {
                await owner.LoadPageAsync(capturedPage);
            }
        }

        private sealed class QuickAddHandlers
        {
            public ItemCatalogView owner;

            public FrmItemsQuickAddWpf frm;

            public QuickAddHandlers()
            {
            }

            /// <summary>
            /// The KPI cache is cleared before reloading so the reload cannot reuse store figures
            /// computed before the opening quantities were committed; the committed lines
            /// themselves are not read here.
            /// </summary>
            internal void OnOpeningQtyCommitted(List<ItemsQuickAddWpfSurface.OpeningQtyLine> lines)
            {
                ItemCatalogReadService.InvalidateStoreKpiCache();
                owner.ReloadCatalog();
            }

            /// <summary>
            /// The finally block disposes the quick-add form even when cache clearing or reloading
            /// throws.
            /// </summary>
            internal void OnQuickAddClosed(object _, System.Windows.Forms.FormClosedEventArgs __)
            {
                try
                {
                    ItemCatalogReadService.InvalidateStoreKpiCache();
                    owner.ReloadCatalog();
                }
                finally
                {
                    frm.Dispose();
                }
            }
        }

        private sealed partial class ExportActions
        {
            public ItemCatalogView owner;

            public MenuItem miPrintChecked;

            public ContextMenu printMenu;

            public MenuItem miExcelChecked;

            public MenuItem miPdfChecked;

            public ContextMenu exportMenu;

            public ExportActions()
            {
            }

            internal async void CardViewClick(object _, RoutedEventArgs __)
            {
                // true switches to the card view; the handler below passes false for the grid view.
                await owner.ApplyViewModeAsync(true);
            }

            internal async void GridViewClick(object _, RoutedEventArgs __)
            {
                await owner.ApplyViewModeAsync(false);
            }

            internal void OpenPrintMenu(object _, RoutedEventArgs __)
            {
                // Printing only the checked items is offered only while at least one unit is
                // checked.
                miPrintChecked.IsEnabled = owner.viewModel.CheckedUnitToItemId.Count > 0;
                // Anchoring to the print button makes the context menu open at that button instead
                // of at the mouse position.
                printMenu.PlacementTarget = owner._btnPrint;
                printMenu.IsOpen = true;
            }

            internal async void PrintAllMatchesClick(object _, RoutedEventArgs __)
            {
                await owner.PrintRangeAsync(DaqiqExportRange.AllMatches);
            }

            internal async void PrintCheckedClick(object _, RoutedEventArgs __)
            {
                await owner.PrintRangeAsync(DaqiqExportRange.Checked);
            }

            internal async void ExportAllExcelClick(object _, RoutedEventArgs __)
            {
                await owner.ExportRangeAsync(DaqiqExportRange.AllMatches);
            }

            internal void OpenExportMenu(object _, RoutedEventArgs __)
            {
                // One count check drives both the Excel and PDF checked-items entries, so they are
                // always enabled or disabled together.
                bool anyUnitChecked = owner.viewModel.CheckedUnitToItemId.Count > 0;
                miExcelChecked.IsEnabled = anyUnitChecked;
                miPdfChecked.IsEnabled = anyUnitChecked;
                exportMenu.PlacementTarget = owner._btnExport;
                exportMenu.IsOpen = true;
            }

            internal async void RefreshClick(object _, RoutedEventArgs __)
            {
                await owner.ReloadCatalogAsync();
            }

            internal void RequestClose(object _, RoutedEventArgs __)
            {
                // The null-conditional call means nothing happens when no one has subscribed to
                // CloseRequested.
                owner.CloseRequested?.Invoke(owner, EventArgs.Empty);
            }

            internal void ShowGuide()
            {
                DaqiqScreenGuideWindow.ShowForKey(Localization2.UiStrings.aGM(), owner);
            }

            internal void NewItemClick(object _, RoutedEventArgs __)
            {
                owner.AddNewItem();
            }

            internal async void ResetClick(object _, RoutedEventArgs __)
            {
                // Reset reruns the view's full initialization rather than just reloading the
                // current data.
                await owner.InitializeAsync();
            }

            internal void QuickAddClick(object _, RoutedEventArgs __)
            {
                owner.OpenQuickAdd();
            }

            internal void EditClick(object _, RoutedEventArgs __)
            {
                owner.EditSelectedItem();
            }

            internal void ToggleDetailsClick(object _, RoutedEventArgs __)
            {
                owner.ToggleDetails();
            }

            internal void MovementClick(object _, RoutedEventArgs __)
            {
                owner.OpenSelectedMovement();
            }

            internal async void LoadClick(object _, RoutedEventArgs __)
            {
                await owner.ReloadAsync();
            }

            internal void ToggleAllRowsCheckedClick(object _, RoutedEventArgs __)
            {
                // Checks all rows if any row is unselected, otherwise unchecks all: with three
                // rows and two selected the result is true and every row gets checked; with all
                // three selected, or with no rows at all, it is false and every row is cleared.
                bool toggle = Enumerable.Any(owner.viewModel.Rows, FilterPredicates.UnselectedRowFilter ?? (FilterPredicates.UnselectedRowFilter = FilterPredicates.Instance.IsUnselectedRow));
                owner.SetAllRowsChecked(toggle);
            }
        }
    }
}
