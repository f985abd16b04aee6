using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor.AppForms.Partner;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// شاشة الإضافة السريعة للأصناف: مجموعة من الأصناف بتفاصيلها تضاف بمرة وحدة
    /// مع إنشاء الفئة/الوحدة الناقصة تلقائياً، وتحضّر قائمة كميات أول المدة جاهزة للحفظ.
    /// </summary>
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
        private async System.Threading.Tasks.Task LoadCatalogAsync()
        {
            if (_busy) return;
            // _loading is reset in finally, so a failed load never leaves it set.
            _loading = true;
            SetBusyState(true, Localization2.UiStrings.lwC());
            try
            {
                // The rows are turned into inputs here, before Task.Run, so the worker reads a
                // prepared list rather than the grid's rows.
                List<BulkQuickItemSaveService.RowInput> gridInputs = EnumerateRows().Select(ToRowInput).ToList();
                System.Data.DataTable dtCats = null, dtUnits = null, dtStores = null;
                QuickItemCatalogSnapshot snap = null;
                await System.Threading.Tasks.Task.Run(delegate
                {
                    dtCats = DaqiqLookupCacheService.GetItemCategories(false);
                    dtUnits = DaqiqLookupCacheService.GetUnits(false);
                    dtStores = DaqiqLookupCacheService.GetStores(false);
                    snap = new BulkQuickItemSaveService().LoadSnapshot(gridInputs);
                });
                // The selected ids are read before ItemsSource is replaced with new option
                // objects, then restored by id below. Otherwise the user's picks would be lost.
                int keptCategoryId = GetSelectedId(_cboCategory), keptUnitId = GetSelectedId(_cboUnit), keptStoreId = GetSelectedId(_cboStore);
                _categoryOptions = BuildPickerOptions(dtCats, Localization2.UiStrings.Bze(), Localization2.UiStrings.mf());
                _unitOptions = BuildPickerOptions(dtUnits, Localization2.UiStrings.boR(), Localization2.UiStrings.ItemNameField());
                _storeOptions = BuildPickerOptions(dtStores, Localization2.UiStrings.hW(), Localization2.UiStrings.Xo());
                _cboCategory.ItemsSource = _categoryOptions;
                _cboUnit.ItemsSource = _unitOptions;
                _cboStore.ItemsSource = _storeOptions;
                _colCategory.ItemsSource = _categoryOptions;
                _colUnit.ItemsSource = _unitOptions;
                _colStore.ItemsSource = _storeOptions;
                if (keptCategoryId > 0) SelectOptionById(_cboCategory, keptCategoryId);
                if (keptUnitId > 0) SelectOptionById(_cboUnit, keptUnitId);
                // Only the store falls back to a default when nothing was chosen. Category and
                // unit stay unselected.
                if (keptStoreId > 0) SelectOptionById(_cboStore, keptStoreId); else ApplyDefaultStore(dtStores);
                ApplyCatalogSnapshot(snap);
                UpdateBarcodeWatermark();
                _lblStatus.Text = string.IsNullOrEmpty(snap.OpeningYearRefusal)
                    ? Localization2.UiStrings.lwc() + snap.ItemCount.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.lwD()
                    : (Localization2.UiStrings.Bcf() + snap.OpeningYearRefusal + Localization2.UiStrings.lwd());
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Localization2.UiStrings.lwE(), Localization2.UiStrings.aGO(), null, Localization2.UiStrings.lwe());
                _lblStatus.Text = Localization2.UiStrings.lwF();
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.fhX(), Localization2.UiStrings.lwf(), Localization2.UiStrings.lwG(), ex);
            }
            finally
            {
                _loading = false;
                SetBusyState(false, null);
            }
        }

        private async System.Threading.Tasks.Task QuickAddCategoryAsync(string text)
        {
            var (ok, newCat) = RalveDor.AppForms.Partner.FrmItemCatQuickAdd.OpenQuickAdd(null, text);
            if (!ok || string.IsNullOrWhiteSpace(newCat)) return;
            // A return of 0 means the category was not stored, so there is no reload or selection.
            if (new RalveDor.ItemCategory().AddQuickCategoryToDb(newCat) == 0)
            {
                MelroliaDialogs.Error(this, Localization2.UiStrings.fIO(), Localization2.UiStrings.lwg(), Localization2.UiStrings.lwH());
                return;
            }
            // The cache is marked dirty before the reload so the reload does not read stale
            // categories.
            MelroliaCacheInvalidationService.MarkItemCategoriesDirty(Localization2.UiStrings.lwh());
            await LoadCatalogAsync();
            // The new entry is selected by name because its id is not known here.
            SelectOptionByName(_cboCategory, newCat);
        }

        private async System.Threading.Tasks.Task QuickAddUnitAsync(string text)
        {
            var (ok, newUnit) = RalveDor.AppForms.Partner.FrmUnitQuickAdd.OpenQuickAdd(null, text);
            if (!ok || string.IsNullOrWhiteSpace(newUnit)) return;
            if (new RalveDor.Units().AddQuickUnitToDb(newUnit) == 0)
            {
                MelroliaDialogs.Error(this, Localization2.UiStrings.app(), Localization2.UiStrings.lwI(), Localization2.UiStrings.lwi());
                return;
            }
            MelroliaCacheInvalidationService.MarkUnitsDirty(Localization2.UiStrings.lwh());
            await LoadCatalogAsync();
            SelectOptionByName(_cboUnit, newUnit);
        }

        private async System.Threading.Tasks.Task QuickAddStoreAsync(string text)
        {
            // Unlike category and unit, nothing is stored here. Only the name returned by the
            // dialog is used to select the new store.
            var (ok, _, newBranch) = RalveDor.AppForms.Partner.FrmStoreQuickAdd.OpenQuickAdd(null, text);
            if (!ok || string.IsNullOrWhiteSpace(newBranch)) return;
            MelroliaCacheInvalidationService.MarkStoresDirty(Localization2.UiStrings.lwh());
            await LoadCatalogAsync();
            SelectOptionByName(_cboStore, newBranch);
        }

        /// <summary>
        /// This is async void, so every failure must be caught inside. The finally block always
        /// clears busy and refreshes the summary.
        /// </summary>
        private async void ImportFileAsync(string filePath)
        {
            // Pending cell edits are committed first so the import sees the grid's current values.
            CommitGridEdits();
            SetBusyState(true, Localization2.UiStrings.lwJ());
            try
            {
                // The defaults are read from the pickers on the UI thread before the worker
                // starts, because the worker cannot touch the controls.
                var defaults = new ImportContext
                {
                    CategoryId = GetSelectedId(_cboCategory), CategoryName = GetSelectedName(_cboCategory),
                    UnitId = GetSelectedId(_cboUnit), UnitName = GetSelectedName(_cboUnit),
                    StoreId = GetSelectedId(_cboStore), StoreName = GetSelectedName(_cboStore),
                    DefaultItemType = GetSelectedId(_cboType),
                    CategoryByNorm = MapOptionsByNormalizedName(_categoryOptions), UnitByNorm = MapOptionsByNormalizedName(_unitOptions),
                    SourceLabel = Localization2.UiStrings.lwj() + System.IO.Path.GetFileName(filePath),
                    FirstRowKey = _nextRowKey,
                    CanChangePrice = _canChangePrice,
                    CanEditCost = CanEditCost,
                    CanViewCost = _canViewCost,
                    CanEdit = _canEdit,
                    PriceTier1 = _percentSale1, PriceTier2 = _percentSale2, PriceTier3 = _percentSale3, PriceTier4 = _percentSale4
                };
                RebuildBarcodeLists();
                var opt = BuildEvaluationOptions();
                var snap = _snapshot;
                // Clone copies only the schema. The import fills this scratch table, and the grid
                // is untouched until LoadRowsIntoGrid, so a failed import leaves the grid as it
                // was.
                var temp = _rowsDt.Clone();
                var gridBarcodes = _gridBarcodes;
                var typedBarcodes = _typedBarcodes;
                string unhandledSectorCols = string.Empty;
                DataSet standaloneRecipeWorkbook = null, companionRecipeWorkbook = null;
                DataSet standaloneBundleWorkbook = null, companionBundleWorkbook = null;
                List<AccountPickerOption> refreshedCats = null, refreshedUnits = null;
                QuickItemCatalogSnapshot refreshedSnap = null;
                int autoCreatedCats = 0, autoCreatedUnits = 0, added = 0;
                bool forceBarcode = _chkForceBarcode.IsChecked == true;
#if QUICKADD_IMPORT_V3 // this form of the worker calls a BulkQuickItemSaveService API (ImportDefaultsGrid, FillEmptyBarcodesV3, AutoCreateMissingLookups, RefreshLookupNamesV3, ConvertToSaveInput) and import services that exist nowhere; the import runs through WorkbookImportJob (ItemsQuickAddWpfSurface.NestedTypes.cs)
                await System.Threading.Tasks.Task.Run(delegate
                {
                    // A file that is only a recipe sheet, or only a bundle sheet, returns early
                    // and no item rows are read from it; recipe is checked before bundle.
                    if (QuickAddRecipeImportService.IsRecipeSheet(filePath))
                    {
                        standaloneRecipeWorkbook = QuickAddRecipeImportService.ResolveWorkbook(filePath);
                        return;
                    }
                    if (QuickAddBundleKitImportService.IsProductsSheet(filePath))
                    {
                        standaloneBundleWorkbook = QuickAddBundleKitImportService.ResolveWorkbook(filePath);
                        return;
                    }
                    BulkQuickItemSaveService.ImportDefaultsGrid(temp, filePath, defaults);
                    unhandledSectorCols = BulkQuickItemSaveService.UnhandledSectorColumnsNote(temp);
                    // Checked again after the item rows are read, so a recipe or bundle sheet in
                    // the same file is kept as a companion and imported only after a successful
                    // save.
                    if (QuickAddRecipeImportService.IsRecipeSheet(filePath))
                        companionRecipeWorkbook = QuickAddRecipeImportService.ResolveWorkbook(filePath);
                    if (QuickAddBundleKitImportService.IsProductsSheet(filePath))
                        companionBundleWorkbook = QuickAddBundleKitImportService.ResolveWorkbook(filePath);

                    var allocator = new BarcodeAllocator(opt.Snapshot, gridInputs =>
                        gridInputs.Select(row => (row.Barcode, (bool?)row.GridCreatedByFormula, Key: row.RowKey)), accept: null);
                    int FillScratch() { return BulkQuickItemSaveService.FillEmptyBarcodesV3(temp, opt, allocator, forceBarcode: forceBarcode); }
                    // Lookups are auto-created only when the first fill reports a positive count;
                    // when that adds categories or units, the snapshot and allocator are rebuilt
                    // and the fill runs again.
                    if (FillScratch() > 0)
                    {
                        var refreshed = DaqiqLookupCacheService.GetItemCategories(false);
                        BulkQuickItemSaveService.AutoCreateMissingLookups(
                            BulkQuickItemSaveService.EnsureColumn(refreshed, Localization2.UiStrings.daD()), BulkQuickItemSaveService.EnsureColumn(refreshed, Localization2.UiStrings.daM()), filePath,
                            out var newCats, out var newUnits, out var autoCreatedMainC, out var autoCreatedMainU);
                        autoCreatedCats = autoCreatedMainC; autoCreatedUnits = autoCreatedMainU;
                        if (newCats.Count > 0 || newUnits.Count > 0)
                        {
                            refreshedCats = BuildPickerOptions(DaqiqLookupCacheService.GetItemCategories(false), Localization2.UiStrings.Bze(), Localization2.UiStrings.mf());
                            refreshedUnits = BuildPickerOptions(DaqiqLookupCacheService.GetUnits(false), Localization2.UiStrings.boR(), Localization2.UiStrings.ItemNameField());
                            refreshedSnap = BulkQuickItemSaveService.RefreshLookupNamesV3(opt.Snapshot, temp, newCats, newUnits);
                            // The old allocator's Accept is passed on so the second fill uses the
                            // same acceptance rule as the first.
                            allocator = new BarcodeAllocator(refreshedSnap, null, accept: allocator.Accept);
                            FillScratch();
                        }
                    }
                    added = BulkQuickItemSaveService.ConvertToSaveInput(temp, opt);
                });
#else
                var ctx = new WorkbookImportJob { defaults = defaults, snap = snap, opt = opt, temp = temp, gridBarcodes = gridBarcodes, typedBarcodes = typedBarcodes,
                    importedKeys = new HashSet<int>(), fileSource = new FileContext { filePath = filePath, surface = this } };
                await System.Threading.Tasks.Task.Run(ctx.ImportWorkbook);
                standaloneRecipeWorkbook = ctx.standaloneRecipeWorkbook; standaloneBundleWorkbook = ctx.standaloneBundleWorkbook;
                companionRecipeWorkbook = ctx.companionRecipeWorkbook; companionBundleWorkbook = ctx.companionBundleWorkbook;
                unhandledSectorCols = ctx.unhandledSectorCols; autoCreatedCats = ctx.autoCreatedCats; autoCreatedUnits = ctx.autoCreatedUnits;
                refreshedCats = ctx.refreshedCats; refreshedUnits = ctx.refreshedUnits; refreshedSnap = ctx.refreshedSnap; added = ctx.added;
#endif
                // All three are assigned together inside the worker, so they are either all set or
                // all null.
                if (refreshedCats != null && refreshedUnits != null && refreshedSnap != null)
                {
                    int keptCategoryId = GetSelectedId(_cboCategory), keptUnitId = GetSelectedId(_cboUnit);
                    _categoryOptions = refreshedCats; _unitOptions = refreshedUnits; _cboCategory.ItemsSource = _categoryOptions; _cboUnit.ItemsSource = _unitOptions; _colCategory.ItemsSource = _categoryOptions; _colUnit.ItemsSource = _unitOptions;
                    // The previous choice is kept by id. With none, the first option is selected.
                    if (keptCategoryId > 0) SelectOptionById(_cboCategory, keptCategoryId); else if (_categoryOptions.Count > 0) _cboCategory.SelectedIndex = 0;
                    if (keptUnitId > 0) SelectOptionById(_cboUnit, keptUnitId); else if (_unitOptions.Count > 0) _cboUnit.SelectedIndex = 0;
                    _snapshot = refreshedSnap;
                    _allocator = new BarcodeAllocator(refreshedSnap, null, HasGridBarcode);
                }
                // Standalone workbooks are handled after any picker refresh and then return before
                // the summary. The finally block still clears busy.
                if (standaloneRecipeWorkbook != null)
                { ImportRecipes(standaloneRecipeWorkbook); return; }
                if (standaloneBundleWorkbook != null)
                { ImportBundles(standaloneBundleWorkbook, false); return; }
                if (companionRecipeWorkbook != null) _pendingRecipeWorkbook = companionRecipeWorkbook;
                if (companionBundleWorkbook != null) _pendingBundleWorkbook = companionBundleWorkbook;
                if (!string.IsNullOrEmpty(unhandledSectorCols)) _toast.Show(Localization2.UiStrings.lwK() + unhandledSectorCols + Localization2.UiStrings.lwk(), ok: false);
                // Returning here skips LoadRowsIntoGrid, so the grid and _nextRowKey stay as they
                // were, but any companion workbooks set just above remain pending for the next
                // save.
                if (added == 0)
                {
                    _lblStatus.Text = Localization2.UiStrings.lwL();
                    _toast.Show(Localization2.UiStrings.lwl(), ok: false);
                    return;
                }
                // Keys are taken from the scratch table before it is merged, so the status counts
                // below cover only the rows of this import, not rows already in the grid.
                var importedKeys = new System.Collections.Generic.HashSet<int>(temp.Rows.Cast<DataRow>().Select(row => (int)row[Localization2.UiStrings.daQ()]));
                LoadRowsIntoGrid(temp);
                // Assumes the imported keys run on from FirstRowKey: FirstRowKey 40 with 12 added
                // gives a next key of 52.
                _nextRowKey = defaults.FirstRowKey + added;
                // Only rows with a blocking error are evaluated again.
                var errorRows = EnumerateRows().Where(RowHasBlockingError).ToList();
                if (errorRows.Count > 0) ApplyRowEvaluations(errorRows);
                int emptyCount = 0, okCount = 0, failCount = 0, warnCount = 0;
                // A status outside these four values is counted nowhere, so the four counts can
                // add up to less than added.
                foreach (DataRow row in EnumerateRows())
                {
                    if (!importedKeys.Contains((int)row[Localization2.UiStrings.daQ()])) continue;
                    string status = row[Localization2.UiStrings.fId()] as string;
                    if (status == Localization2.UiStrings.cIc()) emptyCount++;
                    else if (status == Localization2.UiStrings.DAW()) okCount++;
                    else if (status == Localization2.UiStrings.fiF()) failCount++;
                    else if (status == Localization2.UiStrings.DPy()) warnCount++;
                }
                string msg = Localization2.UiStrings.lwM() + added.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.lwm() + emptyCount.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.lwN() + okCount.ToString(Localization2.UiStrings.FX())
                            + Localization2.UiStrings.lwn() + failCount.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.lwO() + warnCount.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.El();
                if (autoCreatedCats > 0 || autoCreatedUnits > 0)
                    msg += string.Format(Localization2.UiStrings.lwo(), autoCreatedCats, autoCreatedUnits);
                if (_pendingRecipeWorkbook != null) msg += Localization2.UiStrings.lwP();
                if (_pendingBundleWorkbook != null) msg += Localization2.UiStrings.lwp();
                _lblStatus.Text = msg;
                _toast.Show(msg + (warnCount > 0 ? Localization2.UiStrings.lwQ() : string.Empty), ok: warnCount == 0);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Localization2.UiStrings.fLD(), Localization2.UiStrings.aGO(), null, Localization2.UiStrings.lwq());
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.fPA(), Localization2.UiStrings.lwR(), Localization2.UiStrings.lwr(), ex);
            }
            finally
            {
                SetBusyState(false, null);
                UpdateSummary();
            }
        }

        private async void SaveRowsAsync(List<DataRow> toSave)
        {
            SetBusyState(true, Localization2.UiStrings.lwS());
            var work = _rowsDt.Clone();
            work.ColumnChanged -= OnRowColumnChanged;
            // The rows are copied into a separate table, so the save works on copies, not on the
            // grid's rows.
            foreach (DataRow row in toSave) work.ImportRow(row);
            var affectedCategoryNorms = toSave.Select(r => r[Localization2.UiStrings.daQ()] as string).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            BulkQuickItemSaveService.SaveContext saveContext = new BulkQuickItemSaveService.SaveContext
            {
                AutoBarcodeEnabled = _chkAutoBarcode.IsChecked == true,
                DefaultCategoryId = GetSelectedId(_cboCategory), DefaultCategoryName = GetSelectedName(_cboCategory),
                DefaultUnitId = GetSelectedId(_cboUnit), DefaultUnitName = GetSelectedName(_cboUnit),
                DefaultStoreId = GetSelectedId(_cboStore), DefaultStoreName = GetSelectedName(_cboStore),
                DefaultItemType = GetSelectedId(_cboType),
                CanEditExistingItems = _canEdit,
                CanChangePrices = _canChangePrice,
                CanViewCost = _canViewCost,
                SourceLabel = affectedCategoryNorms.Count == 0 ? Localization2.UiStrings.fJr() : string.Join(Localization2.UiStrings.Lh(), affectedCategoryNorms.Take(3)) + (affectedCategoryNorms.Count > 3 ? Localization2.UiStrings.bhW() : string.Empty),
                Stages = ActiveProfile.Stages
            };
            BulkQuickItemSaveService.BatchSaveResult result = null;
            bool connectionLost = false;
            try
            {
                await System.Threading.Tasks.Task.Run(delegate
                {
                    try
                    {
                        // The bypass scope is disposed when SaveBatch returns or throws.
                        using (new BulkQuickItemSaveService.TriggerValidationBypass())
                            result = new BulkQuickItemSaveService().Save(new Item(), work, saveContext);
                    }
                    catch (System.Data.Common.DbException dbEx) when (DaqiqConnectionSupervisor.IsConnectionFailure(dbEx)) { connectionLost = true; }
                });
            }
            catch (Exception ex)
            {
                if (MelroliaErrorHandling.IsUserFacingValidation(ex)) { _lblStatus.Text = Localization2.UiStrings.lws() + ex.Message; MelroliaDialogs.Warn(this, Localization2.UiStrings.fkm(), Localization2.UiStrings.lwT() + ex.Message); }
                else
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Localization2.UiStrings.fLF(), Localization2.UiStrings.aGO(), null, Localization2.UiStrings.lwt());
                    _lblStatus.Text = Localization2.UiStrings.lwU();
                    MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.fkm(), Localization2.UiStrings.lwu(), Localization2.UiStrings.lwV(), ex);
                }
                SetBusyState(false, null);
                UpdateSummary();
                return;
            }
            // On connection loss result is still null, so this check must come before the refusal
            // check.
            if (connectionLost) { SetBusyState(false, null); _lblStatus.Text = Localization2.UiStrings.lwv(); MelroliaDialogs.Error(this, Localization2.UiStrings.fkm(), Localization2.UiStrings.lwW(), Localization2.UiStrings.lww()); UpdateSummary(); return; }
            // A null result, including one that is not a BatchSaveResult, is treated as a refusal
            // with a fallback message.
            if (result == null || !result.Completed)
            {
                SetBusyState(false, null);
                string refusal = result?.RefusalMessage ?? Localization2.UiStrings.Dum();
                _lblStatus.Text = refusal;
                MelroliaDialogs.Warn(this, Localization2.UiStrings.fkm(), refusal);
                UpdateSummary();
                return;
            }
            List<string> skuNames = ApplySaveOutcomes(result, out List<OpeningQtyLine> openingLines);
            // Busy is cleared before the reload because LoadCatalogAsync returns at once while
            // _busy is set, which would leave the pickers and counts unrefreshed after the save.
            SetBusyState(false, null);
            await LoadCatalogAsync();
            ShowSaveSummary(result, skuNames);
            // The event is raised only when there are opening lines.
            if (openingLines.Count > 0) OpeningQuantitiesReady?.Invoke(openingLines);
            // The pending workbook is cleared before importing so a later save cannot import it
            // twice; when nothing was created or updated it stays pending for the next save.
            if (_pendingRecipeWorkbook != null && result.Created + result.Updated > 0)
            {
                var pendingRecipe = _pendingRecipeWorkbook;
                _pendingRecipeWorkbook = null;
                ImportRecipes(pendingRecipe);
            }
            if (_pendingBundleWorkbook != null && result.Created + result.Updated > 0)
            {
                var pendingBundle = _pendingBundleWorkbook;
                _pendingBundleWorkbook = null;
                ImportBundles(pendingBundle, true);
            }
        }
    }
}
