/*
 * Handles the quick-add sheet's toolbar, keyboard and selection events, bundle workbook import,
 * name-based unit cost lookup, save confirmation, applying save outcomes to the grid, and
 * busy-state toggling. Most handlers do not act directly: they pass a method and a localized label
 * to RunGuarded. Bulk edits to grid rows set _suppressRowEvents for the length of the edit and
 * clear it in a finally block, so per-cell row handling stays quiet. A save starts in
 * ConfirmAndSaveNewItems, which builds a summary and asks for confirmation before handing
 * candidate rows to SaveRowsAsync. ApplySaveOutcomes then removes the saved rows from _rowsDt and
 * its tracking collections, and marks rejected rows in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Quick item entry surface: defaults, import toolbar and an editable sheet (DataGrid).
    /// </summary>
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
        // Normalized headers of the shared base template.
        private static readonly string[] TemplateHeaders = QuickImportTemplateBuilder.BaseHeaders;

        // English aliases accepted when importing quick-entry files.
        private static readonly string[] LegacyEnglishHeaders = QuickImportTemplateBuilder.BaseLegacyHeaders;

        // Raw typed input columns.
        private static readonly HashSet<string> InputColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.MZ(), Localization2.UiStrings.My(),
            Localization2.UiStrings.Bze(), Localization2.UiStrings.boR(), Localization2.UiStrings.hW(),
            Localization2.UiStrings.aYc(), Localization2.UiStrings.aXZ(), Localization2.UiStrings.aXz(),
            Localization2.UiStrings.axA(), Localization2.UiStrings.axa(), Localization2.UiStrings.axB(),
            Localization2.UiStrings.cUK(), Localization2.UiStrings.ayb(), Localization2.UiStrings.fIA(),
            Localization2.UiStrings.HA(), Localization2.UiStrings.fIc(), Localization2.UiStrings.fID(),
            Localization2.UiStrings.fIa()
        };

        /// <summary>
        /// Each of these six names also appears in InputColumns, so the numeric fields are a subset
        /// of the typed input columns.
        /// </summary>
        private static readonly string[] NumericFields = { Localization2.UiStrings.cUK(), Localization2.UiStrings.aXZ(), Localization2.UiStrings.aXz(), Localization2.UiStrings.axA(), Localization2.UiStrings.axa(), Localization2.UiStrings.axB() };

        // Status styling.
        private static readonly Brush ErrorTint   = CreateFrozenBrush(Color.FromRgb(0xFD, 0xEC, 0xEC));
        private static readonly Brush WarningTint = CreateFrozenBrush(Color.FromRgb(0xFF, 0xF7, 0xE0));
        private static readonly Brush SkipTint    = CreateFrozenBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
        private static readonly Brush ErrorText   = CreateFrozenBrush(Color.FromRgb(0xBE, 0x12, 0x3C));
        private static readonly Brush WarningText = CreateFrozenBrush(Color.FromRgb(0xA1, 0x62, 0x07));
        private static readonly Brush ReadyText   = CreateFrozenBrush(Color.FromRgb(0x16, 0x65, 0x34));
        private static readonly Brush SkipText    = CreateFrozenBrush(Color.FromRgb(0x47, 0x55, 0x69));
        private static readonly Brush ActiveFilterBrush = CreateFrozenBrush(Color.FromRgb(0xDB, 0xEA, 0xFE));

        // Header synonyms used when reading an external/Excel file.
        static readonly string[][] HeaderSynonyms = {
            new[] { Localization2.UiStrings.XI(), Localization2.UiStrings.Lr(), Localization2.UiStrings.bvY() },
            new[] { Localization2.UiStrings.fIq(), Localization2.UiStrings.fkr(), Localization2.UiStrings.LN(), Localization2.UiStrings.bWY(), Localization2.UiStrings.bvX() },
            new[] { Localization2.UiStrings.abW(), Localization2.UiStrings.Xi(), Localization2.UiStrings.DescriptionHeader(), Localization2.UiStrings.aDq(), Localization2.UiStrings.bWy(), Localization2.UiStrings.bnv() },
            new[] { Localization2.UiStrings.fIR(), Localization2.UiStrings.Xj(), Localization2.UiStrings.DFE(), Localization2.UiStrings.bWb(), Localization2.UiStrings.bWC() },
            new[] { Localization2.UiStrings.fIr(), Localization2.UiStrings.DDD(), Localization2.UiStrings.fkS(), Localization2.UiStrings.fks(), Localization2.UiStrings.bWz(), Localization2.UiStrings.bWV() },
            new[] { Localization2.UiStrings.fIS(), Localization2.UiStrings.axc(), Localization2.UiStrings.FTK(), Localization2.UiStrings.bwG(), Localization2.UiStrings.bwC(), Localization2.UiStrings.fkT() },
            new[] { Localization2.UiStrings.fIs(), Localization2.UiStrings.axD(), Localization2.UiStrings.FTk(), Localization2.UiStrings.fkt(), Localization2.UiStrings.fkU() },
            new[] { Localization2.UiStrings.fIT(), Localization2.UiStrings.axd(), Localization2.UiStrings.fiC(), Localization2.UiStrings.fku(), Localization2.UiStrings.fkV() },
            new[] { Localization2.UiStrings.fIt(), Localization2.UiStrings.fkv(), Localization2.UiStrings.fic(), Localization2.UiStrings.fkW() },
            new[] { Localization2.UiStrings.fIU(), Localization2.UiStrings.fkw(), Localization2.UiStrings.fkX() },
            new[] { Localization2.UiStrings.fIu(), Localization2.UiStrings.fkx(), Localization2.UiStrings.fkY(), Localization2.UiStrings.fky() },
            new[] { Localization2.UiStrings.Ha(), Localization2.UiStrings.awt(), Localization2.UiStrings.cLZ(), Localization2.UiStrings.cLy() }
        };

        // ---------------------------------------------------------------------
        // Toolbar / filter event handlers
        // ---------------------------------------------------------------------
        private void OnShortcutKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Q or a bare F1 opens the same screen guide as ShowScreenGuide and returns
            // before the save check. The modifier test is an exact match, so Ctrl+Shift+Q does
            // nothing here.
            if ((e.Key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control) || (e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None)) { e.Handled = true; MelroliaScreenGuideWindow.ShowForKey(Localization2.UiStrings.aGO(), this, null, null, null, null, null, null); return; }
            // F3 passes with any modifiers, but S passes only with Control alone; every other key
            // is left unhandled for normal routing.
            if (e.Key != Key.F3 && !(e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)) return;
            e.Handled = true;
            // The keyboard save takes the same guarded ConfirmAndSaveNewItems path as the Save
            // button, with its own label.
            RunGuarded(new System.Action(ConfirmAndSaveNewItems), Localization2.UiStrings.fkZ());
        }

        /// <summary>
        /// Once the control is loaded, focus moves to the entry or import area so typing can start
        /// at once.
        /// </summary>
        private void OnSurfaceLoaded(object sender, RoutedEventArgs e) { FocusEntryOrImport(); }

        private void OnTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RunGuarded(new System.Action(ApplyTypeToRows), Localization2.UiStrings.fkz());
        }

        // ---------------------------------------------------------------------
        // Row / toolbar actions
        // ---------------------------------------------------------------------
        private void ApplyTypeToRows()
        {
            // The selected type id is read once, so every row updated in the loop receives the
            // same value.
            int typeId = GetSelectedId(_cboType);
            // While the flag is set, the per-row writes below do not trigger row handling one cell
            // at a time. The finally block clears it even if a write throws.
            _suppressRowEvents = true;
            try
            {
                foreach (DataRow r in EnumerateRows())
                {
                    // A row is skipped when either of the two boolean columns is true, so it keeps
                    // its current type. The casts require both columns to hold non-null bool
                    // values.
                    if ((bool)r[Localization2.UiStrings.fIe()] || (bool)r[Localization2.UiStrings.fhz()]) continue;
                    // The type id column is written through SetCellIfChanged for each remaining
                    // row.
                    SetCellIfChanged(r, Localization2.UiStrings.aYc(), typeId);
                }
            }
            finally { _suppressRowEvents = false; }
            // One refresh runs after the flag is cleared, covering every row touched in the loop.
            RefreshRows();
        }

        /// <summary>
        /// Checking and unchecking auto-barcode do the same thing: refresh the barcode watermark,
        /// then re-run RefreshRows under the guard.
        /// </summary>
        private void OnAutoBarcodeChecked(object sender, RoutedEventArgs e) { UpdateBarcodeWatermark(); RunGuarded(new System.Action(RefreshRows), Localization2.UiStrings.fLA()); }
        private void OnAutoBarcodeUnchecked(object sender, RoutedEventArgs e) { UpdateBarcodeWatermark(); RunGuarded(new System.Action(RefreshRows), Localization2.UiStrings.fLA()); }
        private void OnRecalcPriceClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(EditPricePercents), Localization2.UiStrings.fLa()); }

        /// <summary>
        /// This runs on every keystroke in the purchase price box. OnClearSalePrices raises
        /// _suppressPriceAutofill while it rewrites the sale boxes, so code that reads that flag
        /// can tell those edits apart.
        /// </summary>
        private void OnPurPriceTextChanged(object sender, TextChangedEventArgs e) { RunGuarded(new System.Action(AutofillSalePrices), Localization2.UiStrings.fLB()); }

        private void OnClearSalePrices(object sender, RoutedEventArgs e)
        {
            // The finally block below lowers the flag again even if setting a text box or the
            // category throws.
            _suppressPriceAutofill = true;
            try
            {
                // Each sale box is null-checked on its own; a missing box is skipped and the
                // others are still reset.
                if (_txtSale1 != null) _txtSale1.Text = Localization2.UiStrings.RP();
                if (_txtSale2 != null) _txtSale2.Text = Localization2.UiStrings.RP();
                if (_txtSale3 != null) _txtSale3.Text = Localization2.UiStrings.RP();
                if (_txtSale4 != null) _txtSale4.Text = Localization2.UiStrings.RP();
                // The clear also resets the category picker to a fixed option, selected by name.
                SelectOptionByName(_cboCategory, Localization2.UiStrings.FlN());
            }
            finally { _suppressPriceAutofill = false; }
        }

        private void OnAddRowClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(AddNewItem), Localization2.UiStrings.fLb()); }

        private void OnEnterKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Return key is handled; other keys pass through untouched.
            if (e.Key != Key.Return) return;
            // Ctrl+Enter anywhere, or Enter with any modifiers inside the notes box, adds the
            // current entry as a new item.
            if (Keyboard.Modifiers == ModifierKeys.Control || e.OriginalSource == _txtNotes)
            {
                e.Handled = true;
                RunGuarded(new System.Action(AddNewItem), Localization2.UiStrings.fLC());
            }
            else
            {
                // Otherwise only Enter pressed inside a TextBox is considered.
                if (!(e.OriginalSource is UIElement src) || !(src is TextBox)) return;
                // A bare Enter moves focus to the next control in tab order. The event is marked
                // handled only if that move succeeds, so otherwise Enter keeps routing.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    // Try next control; fall through along the tab order.
                    if (src.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))) e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Barcode edits only update the watermark; no rows are refreshed.
        /// </summary>
        private void OnBarcodeTextChanged(object sender, TextChangedEventArgs e) { UpdateBarcodeWatermark(); }
        private void OnToggleEntryClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(ToggleEntryPanel), Localization2.UiStrings.fLc()); }
        private void OnImportClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(ChooseImportFile), Localization2.UiStrings.fLD()); }
        private void OnTemplateClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(ExportFullTemplate), Localization2.UiStrings.fLd()); }
        private void OnRecipeTemplateClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(ExportRecipesTemplate), Localization2.UiStrings.fLE()); }
        private void OnBundleTemplateClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(ExportBundlesTemplate), Localization2.UiStrings.fLe()); }

        // Contextual user guide.
        private void ShowScreenGuide()
        {
            // Opens the same guide, with the same key and arguments, as the Ctrl+Q/F1 shortcut.
            MelroliaScreenGuideWindow.ShowForKey(Localization2.UiStrings.aGO(), this, null, null, null, null, null, null);
        }

        /// <summary>
        /// A selection change only updates the status label; no rows are re-evaluated.
        /// </summary>
        private void OnItemSelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateStatusLabel(); }

        private void OnSaveClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(ConfirmAndSaveNewItems), Localization2.UiStrings.fLF()); }
        private void OnDeleteSelectedClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(DeleteSelectedRows), Localization2.UiStrings.fLf()); }
        /// <summary>
        /// Update and Skip each call SetSelectedRowsFlag on the selected rows, the first passing
        /// true and the second false.
        /// </summary>
        private void OnUpdateSelectedClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(EnableEditOnSelectedRows), Localization2.UiStrings.fLG()); }
        private void EnableEditOnSelectedRows() { SetSelectedRowsFlag(true); }
        private void OnSkipSelectedClick(object sender, RoutedEventArgs e) { RunGuarded(new System.Action(DisableEditOnSelectedRows), Localization2.UiStrings.fLg()); }
        private void DisableEditOnSelectedRows() { SetSelectedRowsFlag(false); }

        // Profile selection → keep profile key in sync.
        private void OnProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic changes to the profile picker set _suppressProfileEvent, so they do not
            // store a choice or refresh details.
            if (_suppressProfileEvent) return;
            var opt = _cboProfile.SelectedItem as AccountPickerOption;
            // A null selection or a blank code is ignored, and the previous _profileKey stays in
            // effect.
            if (opt == null || string.IsNullOrWhiteSpace(opt.Code)) return;
            _profileKey = opt.Code;
            // The choice is remembered through the profile service before the details are
            // refreshed with true.
            QuickImportProfileService.RememberChoice(_profileKey);
            RefreshProfileDetails(true);
        }

        /// <summary>
        /// Grid barcodes and typed barcodes are kept in two separate sets, so a barcode can be
        /// found in one and not the other.
        /// </summary>
        private bool HasGridBarcode(string barcode) { return _gridBarcodes.Contains(barcode); }
        private bool HasTypedBarcode(string barcode) { return _typedBarcodes.Contains(barcode); }

        /// <summary>
        /// Re-evaluates dirty rows under the guard, using its own label.
        /// </summary>
        private void RefreshGridView() { RunGuarded(new System.Action(EvaluateDirtyRows), Localization2.UiStrings.fLH()); }

        // ---------------------------------------------------------------------
        // Bundle import
        // ---------------------------------------------------------------------
        private void ImportBundles(DataSet workbook, bool silent = false)
        {
            // Both sheets are looked up by name. If either one is missing, the import stops, and a
            // status message and toast appear only when not silent.
            DataTable headerTable = FindTableByName(workbook, Localization2.UiStrings.fKy());
            DataTable lineTable = FindTableByName(workbook, Localization2.UiStrings.fKZ());
            if (headerTable == null || lineTable == null)
            {
                if (!silent)
                {
                    _lblStatus.Text = Localization2.UiStrings.fKz();
                    _toast.Show(Localization2.UiStrings.fkA(), false);
                }
                return;
            }
            try
            {
                BundleImportResult result = new BundleImportResult();
                DatabaseAccess db = new DatabaseAccess();
                List<BundleDraft> drafts = BundleImportService.BuildDrafts(headerTable, lineTable, db, result);
                // A silent import with no drafts and no errors ends with no output. In all other
                // cases a summary follows, even when every row produced errors.
                if (drafts.Count == 0 && result.Errors.Count == 0 && silent) return;
                bool overwrite = false;
                if (drafts.Count > 0)
                {
                    // Overwriting is offered only when some drafts match existing bundles.
                    // Declining still saves, just with overwrite false.
                    int existing = BundleImportService.CountExistingBundles(db, drafts);
                    if (existing > 0)
                    {
                        overwrite = MelroliaDialogs.Confirm(this, Localization2.UiStrings.fka(), Localization2.UiStrings.fKP() + existing.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.fkB(), Localization2.UiStrings.fkb(), Localization2.UiStrings.fKq(), true, false);
                    }
                    // The items cache is marked dirty only when there were drafts to save.
                    BundleImportService.SaveDrafts(db, drafts, result, overwrite);
                    MelroliaCacheInvalidationService.MarkItemsDirty(Localization2.UiStrings.fkC());
                }
                // The created/updated breakdown appears only when Updated is positive. For
                // example, Saved 5, Created 3, Updated 2, Skipped 1 yields the saved count, then 3
                // and 2, then 1.
                string summary = Localization2.UiStrings.fkc() + result.Saved.ToString(Localization2.UiStrings.FX())
                    + (result.Updated > 0
                        ? Localization2.UiStrings.fKS() + result.Created.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.fKs() + result.Updated.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.EU()
                        : string.Empty)
                    + Localization2.UiStrings.fKT() + result.Skipped.ToString(Localization2.UiStrings.FX());
                _lblStatus.Text = summary;
                // The toast shows as a success only when at least one bundle was saved.
                _toast.Show(summary, result.Saved > 0);
                if (result.Errors.Count > 0 || result.Warnings.Count > 0)
                {
                    StringBuilder details = new StringBuilder();
                    if (result.Errors.Count > 0)
                    {
                        details.AppendLine(Localization2.UiStrings.fKt());
                        // At most 30 errors are listed. For example, 45 errors give 30 lines plus
                        // one line reporting the remaining 15.
                        foreach (string line in result.Errors.Take(30)) details.AppendLine(Localization2.UiStrings.EQ() + line);
                        if (result.Errors.Count > 30) details.AppendLine(Localization2.UiStrings.fKU() + (result.Errors.Count - 30).ToString() + Localization2.UiStrings.fKu());
                    }
                    if (result.Warnings.Count > 0)
                    {
                        if (details.Length > 0) details.AppendLine();
                        details.AppendLine(Localization2.UiStrings.fKV());
                        // Warnings are capped at 20, with no overflow line for the rest.
                        foreach (string line in result.Warnings.Take(20)) details.AppendLine(Localization2.UiStrings.EQ() + line);
                    }
                    // The dialog is a warning when there are any errors and an info dialog when
                    // there are only warnings.
                    if (result.Errors.Count > 0)
                        MelroliaDialogs.Warn(this, Localization2.UiStrings.fkD(), summary, details.ToString());
                    else
                        MelroliaDialogs.Info(this, Localization2.UiStrings.fkD(), summary, details.ToString());
                }
            }
            catch (Exception ex)
            {
                // Failures while building or saving drafts are logged with Error severity, then
                // the status label changes and an error dialog shows the exception. The table
                // lookups above this try are not covered.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Localization2.UiStrings.fkd(), Localization2.UiStrings.aGO(), null, Localization2.UiStrings.fkE(), null, null, null, MelroliaErrorSeverity.Error);
                _lblStatus.Text = Localization2.UiStrings.fke();
                MelroliaDialogs.ErrorFromException(this, Localization2.UiStrings.fkD(), Localization2.UiStrings.fkF(), Localization2.UiStrings.fkf(), ex);
            }
        }

        // ---------------------------------------------------------------------
        // Row utilities — name lookup and unit cost resolution
        // ---------------------------------------------------------------------
        private static DataRow FindRowByName(string name, ref QuickAddCache cache)
        {
            // A null or blank name finds no row.
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = name.Trim();
            DataRow row;
            // Three lookups run in order and the first hit wins: the trimmed key under two
            // different prefixes, then the normalized name under a third prefix.
            if (cache.rowByKey.TryGetValue(Localization2.UiStrings.fjy() + key, out row)) return row;
            if (cache.rowByKey.TryGetValue(Localization2.UiStrings.fjZ() + key, out row)) return row;
            string normalized = BulkQuickItemSaveService.NormalizeName(key);
            // A name that normalizes to empty skips the third lookup and returns null.
            if (normalized.Length > 0 && cache.rowByKey.TryGetValue(Localization2.UiStrings.fjz() + normalized, out row)) return row;
            return null;
        }

        private static decimal ResolveUnitCostForName(string name, ref QuickAddCache cache)
        {
            DataRow row = FindRowByName(name, ref cache);
            if (row != null)
            {
                // A row whose type is a service costs 0, whatever its purchase price.
                if (ItemTypePolicy.IsService((int)row[Localization2.UiStrings.aYc()])) return 0m;
                decimal purchase = (decimal)row[Localization2.UiStrings.aXZ()];
                // Only a positive purchase price is used from the grid. Zero or negative falls
                // through to the database lookup.
                if (purchase > 0m) return purchase;
            }
            // dbCostCache is keyed by the name as passed, untrimmed, so names that differ only by
            // spaces get separate entries.
            if (cache.dbCostCache.TryGetValue(name, out decimal cached)) return cached;
            decimal cost = 0m;
            try
            {
                // The cost is taken from the unit only when a unit id above 0 is resolved.
                // Otherwise, or on any exception, the cost stays 0.
                int unitId = RecipeImportService.ResolveExistingUnitByKey(cache.db, name);
                if (unitId > 0) cost = MelroliaTraditionalCostService.ResolveUnitCost(unitId, cache.storeId);
            }
            catch
            {
                cost = 0m;
            }
            // Zero results are cached too, so a name that failed once is not looked up again
            // through this cache.
            cache.dbCostCache[name] = cost;
            return cost;
        }

        /// <summary>
        /// ApplySaveOutcomes creates one of these for each saved outcome whose opening quantity is
        /// positive, carrying its unit, item, cost and store.
        /// </summary>
        public sealed class OpeningQtyLine
        {
            public long ItemUnitId { get; set; }
            public long ItemId { get; set; }
            public string Barcode { get; set; }
            public string ItemName { get; set; }
            public decimal Qty { get; set; }
            public decimal UnitCost { get; set; }
            public int StoreId { get; set; }
        }

        // ---------------------------------------------------------------------
        // Result application (persists created rows, drops them from the grid)
        // ---------------------------------------------------------------------

private string GetMatchingHeaderList(DataTable table)
{
    // Returns the known sector headers found in the table that the active profile will not handle,
    // joined with a localized separator. An empty table, no profile or no known columns gives an
    // empty string.
    if (table == null || table.Columns.Count == 0) return string.Empty;
    QuickImportProfile profile = ActiveProfile;
    if (profile == null) return string.Empty;
    IEnumerable<QuickImportColumn> knownColumns = QuickImportProfileService.AllKnownSectorColumns();
    if (knownColumns == null) return string.Empty;
    List<string> ignored = new List<string>();
    foreach (QuickImportColumn column in knownColumns)
    {
        if (column == null || string.IsNullOrWhiteSpace(column.Header)) continue;
        // Three fields are never reported, even when their headers are present.
        if (column.Field == Localization2.UiStrings.mf() || column.Field == Localization2.UiStrings.ItemNameField() || column.Field == Localization2.UiStrings.fkG()) continue;
        // Any header the profile handles is left out.
        if (profile.HandlesHeader(column.Header)) continue;
        bool hasPrimary = table.Columns.Contains(column.Header);
        bool hasLegacy = !string.IsNullOrWhiteSpace(column.LegacyHeader) && table.Columns.Contains(column.LegacyHeader);
        // A column counts as present under its primary header or its non-blank legacy header.
        // Either way it is reported by its primary header, once only.
        if (!hasPrimary && !hasLegacy) continue;
        if (!ignored.Contains(column.Header)) ignored.Add(column.Header);
    }
    return string.Join(Localization2.UiStrings.Lh(), ignored);
}

        // ---------------------------------------------------------------------
        // Save confirmation
        // ---------------------------------------------------------------------
        private void ConfirmAndSaveNewItems()
        {
            // Stops at once if CanBeginAction refuses the action.
            if (!CanBeginAction(Localization2.UiStrings.fkg())) return;
            // Pending cell edits are committed first, and dirty rows re-evaluated, so the counts
            // below use current values.
            CommitGridEdits();
            if (_dirtyRows.Count > 0) EvaluateDirtyRows();
            List<DataRow> allRows = EnumerateRows().ToList();
            // Only rows passing IsCategoryOrDefault are candidates. If none pass, a toast appears
            // and nothing is saved.
            List<DataRow> candidates = allRows.Where(CachedDelegates.Instance2.IsCategoryOrDefault).ToList();
            if (candidates.Count == 0)
            {
                _toast.Show(Localization2.UiStrings.fkH(), false);
                return;
            }
            // Candidates passing IsUnchecked count as new, and the rest as updates.
            int newCount = candidates.Count(CachedDelegates.Instance2.IsUnchecked);
            int updateCount = candidates.Count - newCount;
            int dawCount = candidates.Count(CachedDelegates.Instance2.IsKindDaw);
            // The two kind counts are taken over every row, not just the candidates.
            int dpyCount = allRows.Count(CachedDelegates.Instance2.IsKindDPy);
            int fifCount = allRows.Count(CachedDelegates.Instance2.IsKindFiF);
            // The opening total is only tested for being positive, which adds one sentence to the
            // message; the amount itself is not shown.
            decimal openingTotal = candidates.Where(CachedDelegates.Instance2.IsNotFlagged).Sum(CachedDelegates.Instance2.GetDecimalValue);

            StringBuilder message = new StringBuilder();
            message.Append(Localization2.UiStrings.fkh()).Append(newCount.ToString(Localization2.UiStrings.FX())).Append(Localization2.UiStrings.fkI());
            if (updateCount > 0) message.Append(Localization2.UiStrings.fki()).Append(updateCount.ToString(Localization2.UiStrings.FX())).Append(Localization2.UiStrings.fkJ());
            message.Append('.');
            if (dawCount > 0) message.Append(Localization2.UiStrings.gc()).Append(dawCount.ToString(Localization2.UiStrings.FX())).Append(Localization2.UiStrings.fkj());
            if (openingTotal > 0m) message.Append(Localization2.UiStrings.fkK());
            if (dpyCount > 0 || fifCount > 0)
            {
                message.Append(Localization2.UiStrings.fkk()).Append(dpyCount.ToString(Localization2.UiStrings.FX())).Append(Localization2.UiStrings.fkL()).Append(fifCount.ToString(Localization2.UiStrings.FX())).Append(Localization2.UiStrings.fkl());
            }
            message.Append(Localization2.UiStrings.fkM());
            // Declining saves nothing. Accepting passes only the candidate rows to SaveRowsAsync.
            if (!MelroliaDialogs.Confirm(this, Localization2.UiStrings.fkm(), message.ToString(), Localization2.UiStrings.HW(), Localization2.UiStrings.aI(), true, false)) return;
            SaveRowsAsync(candidates);
        }

        // String helpers shared across the surface.
        private static Brush CreateFrozenBrush(Color color)
        {
            SolidColorBrush b = new SolidColorBrush(color);
            // A frozen brush cannot be changed, which lets these static brushes be shared by every
            // instance and across threads.
            b.Freeze();
            return b;
        }

        private static bool TryParseAmount(string text, out decimal value)
        {
            // Null or blank text is accepted as zero and returns true, so an empty amount counts
            // as valid.
            string src = (text ?? string.Empty).Trim();
            if (src.Length == 0) { value = 0m; return true; }
            value = 0m;
            // Text matching the pattern is parsed with the invariant culture, allowing a leading
            // sign and a decimal point but no thousands separator. For example, "-12.5" becomes
            // -12.5. Anything else goes to FormKit.TryParseUserDecimal.
            if (Regex.IsMatch(src, Localization2.UiStrings.fkR()) && decimal.TryParse(src, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return true;
            return FormKit.TryParseUserDecimal(src, out value);
        }

        // ---------------------------------------------------------------------
        // Save outcome application
        // ---------------------------------------------------------------------
        private List<string> ApplySaveOutcomes(BulkQuickItemSaveService.BatchSaveResult result, out List<OpeningQtyLine> openingLines)
        {
            // Rows are mapped by their key column; if two rows share a key, the later one wins.
            Dictionary<int, DataRow> rowMap = new Dictionary<int, DataRow>();
            foreach (DataRow r in EnumerateRows()) rowMap[(int)r[Localization2.UiStrings.daQ()]] = r;

            openingLines = new List<OpeningQtyLine>();
            List<string> messages = new List<string>();
            List<DataRow> savedRows = new List<DataRow>();
            List<DataRow> rejectedRows = new List<DataRow>();

            _suppressRowEvents = true;
            try
            {
                foreach (BulkQuickItemSaveService.RowOutcome outcome in result.Rows)
                {
                    // Outcomes without a matching grid row are ignored.
                    if (!rowMap.TryGetValue(outcome.RowKey, out DataRow r)) continue;
                    if (outcome.Kind == BulkQuickItemSaveService.RowOutcomeKind.Created || outcome.Kind == BulkQuickItemSaveService.RowOutcomeKind.Updated)
                    {
                        savedRows.Add(r);
                        // Warnings for saved rows are collected with the item name; rejected rows
                        // do not add messages here.
                        foreach (string warning in outcome.Warnings) messages.Add(Localization2.UiStrings.aDZ() + outcome.ItemName + Localization2.UiStrings.fJD() + warning);
                        // A line is added only for a positive opening quantity, using the
                        // outcome's cost and store.
                        if (outcome.OpeningQty > 0m) openingLines.Add(new OpeningQtyLine { ItemUnitId = outcome.ItemUnitId, ItemId = outcome.ItemId, Barcode = outcome.Barcode, ItemName = outcome.ItemName, Qty = outcome.OpeningQty, UnitCost = outcome.OpeningCost, StoreId = outcome.StoreId });
                    }
                    else if (outcome.Kind == BulkQuickItemSaveService.RowOutcomeKind.Rejected)
                    {
                        // A rejected row stays in the grid, with its message and a prefix written
                        // into a column of that row.
                        SetCellIfChanged(r, Localization2.UiStrings.fIJ(), Localization2.UiStrings.fkN() + outcome.Message);
                        rejectedRows.Add(r);
                    }
                }
                // Saved rows are removed after the outcome loop, so rows are looked up while the
                // table is still whole. Each is dropped from both tracking collections as well as
                // from _rowsDt.
                foreach (DataRow r in savedRows)
                {
                    _dirtyRows.Remove(r);
                    _editedColumns.Remove(r);
                    _rowsDt.Rows.Remove(r);
                }
            }
            finally { _suppressRowEvents = false; }
            // The duplicate analysis of rejected rows runs after the suppress flag is cleared.
            AnalyzeBatchDuplicates(rejectedRows);
            UpdateSummary();
            // The returned list holds only the warnings of saved rows; rejections are shown in the
            // grid instead.
            return messages;
        }

        private void ShowSaveSummary(BulkQuickItemSaveService.BatchSaveResult result, List<string> messages)
        {
            // The summary lists the created, updated and rejected counts in that order.
            string text = Localization2.UiStrings.fkn()
                + result.Created.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.fkO()
                + result.Updated.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.fko()
                + result.Rejected.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.fkP();
            _lblStatus.Text = text;
            // The toast shows as a success only when no row was rejected.
            _toast.Show(text, result.Rejected == 0);
            if (messages.Count > 0)
            {
                StringBuilder details = new StringBuilder();
                // At most 40 messages are listed, followed by a count of any beyond that.
                foreach (string line in messages.Take(40)) details.AppendLine(Localization2.UiStrings.EQ() + line);
                if (messages.Count > 40) details.AppendLine(Localization2.UiStrings.fKU() + (messages.Count - 40).ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.fkp());
                MelroliaDialogs.Warn(this, Localization2.UiStrings.fkQ(), Localization2.UiStrings.fkq(), details.ToString());
            }
        }

// ---------------------------------------------------------------------
        // Busy state
        // ---------------------------------------------------------------------

private void SetBusyState(bool busy, string status = null)
{
    // _busy is set before any control changes.
    _busy = busy;
    // Edit controls need both not busy and the matching permission flags. The template buttons and
    // profile picker need only not busy.
    if (_btnImport is Button b1) b1.IsEnabled = !busy && _canAdd;
    if (_btnAddRow is Button b2) b2.IsEnabled = !busy && _canAdd;
    if (_btnDelete is Button b3) b3.IsEnabled = !busy && _canAdd;
    if (_btnUpdateSelected is Button b4) b4.IsEnabled = !busy && _canAdd && _canEdit;
    if (_btnSkipSelected is Button b5) b5.IsEnabled = !busy && _canAdd && _canEdit;
    if (_btnPercent is Button b6) b6.IsEnabled = !busy && _canChangePrice;
    if (_btnTemplate is Button b7) b7.IsEnabled = !busy;
    if (_btnRecipeTemplate is Button b8) b8.IsEnabled = !busy;
    if (_btnBundleTemplate is Button b9) b9.IsEnabled = !busy;
    if (_cboProfile is ComboBox c1) c1.IsEnabled = !busy;
    if (_cboCategory is ComboBox c2) c2.IsEnabled = !busy && _canAdd;
    if (_cboUnit is ComboBox c3) c3.IsEnabled = !busy && _canAdd;
    if (_cboStore is ComboBox c4) c4.IsEnabled = !busy && _canAdd;
    if (_cboType is ComboBox c5) c5.IsEnabled = !busy && _canAdd;
    if (_chkAutoBarcode is CheckBox cb) cb.IsEnabled = !busy && _canAdd;
    // The grid is read-only while busy or when adding is not permitted.
    if (_grid is DataGrid g) g.IsReadOnly = busy || !_canAdd;
    // Save is only ever disabled here. This method never re-enables it; when busy is false it only
    // calls UpdateSummary at the end.
    if (_btnSave is Button sv && busy) sv.IsEnabled = false;
    // A null status leaves the label text unchanged.
    if (status != null && _lblStatus is TextBlock lbl) lbl.Text = status;
    // A null cursor clears the local wait cursor and returns to the inherited one.
    this.Cursor = busy ? Cursors.Wait : null;
    if (!busy) UpdateSummary();
}
    }
}
