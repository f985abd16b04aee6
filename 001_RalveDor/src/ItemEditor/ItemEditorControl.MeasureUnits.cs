/*
 * Applies the measure-based sales setup (size per piece, pieces per carton, cartons per pallet,
 * measure prices) to the item's unit grid. SaveUnitsAndPrices validates the pack counts, picks the
 * base unit, resolves or creates the carton and pallet units, writes their factors, and turns
 * measure prices into per-unit prices. UpdateMeasureSummary and BuildLegacyNotice build the text
 * shown beside the inputs from the same inputs and the saved state. Both share the _unitRows
 * collection, the _units lookup list and _msSaved. The file also holds small parsing and
 * formatting helpers, list paging and search handlers, and the packaging-material toggle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// When interactive is false, validation and other failures are rethrown to the caller
        /// after being reported; when true, they are only shown on screen.
        /// </summary>
        private void SaveUnitsAndPrices(bool interactive)
        {
            try
            {
                // Commits the row being edited so later reads of the unit rows see what the user
                // typed.
                _unitsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                decimal perPiece = ComputeMeasurePerPiece();
                decimal piecesPerCarton = ParseDecimal(_msPiecesPerCarton.Text);
                decimal cartonsPerPallet = ParseDecimal(_msCartonsPerPallet.Text);
                // ParseDecimal returns 0 for blank or unparsable text, so only fractional or
                // negative counts are rejected here; empty fields mean zero.
                if (piecesPerCarton != decimal.Truncate(piecesPerCarton) || cartonsPerPallet != decimal.Truncate(cartonsPerPallet)
                    || piecesPerCarton < 0 || cartonsPerPallet < 0)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.InvalidPackCountsText()));

                // A selected value of 1 means stock is kept in the measure unit, so its factor is
                // 1. Otherwise stock is kept per piece and the piece's measure (perPiece) is the
                // base factor used to scale the other units.
                bool measureBase = _msInventoryBase.SelectedValue is int baseChoice && baseChoice == 1;
                string baseUnitName = measureBase ? MeasureCalculator.KindTitle(GetSelectedKind()) : UiStrings.UnknownUnitText();
                decimal baseFactor = measureBase ? 1m : perPiece;
                ItemEditorUnitRow defaultRow = FindDefaultUnitRow();
                // The base unit changes if the default row switches between a measure and a
                // non-measure unit, or, with a measure base, if its name is classified as a
                // different metre kind than the selected area or length kind.
                bool baseUnitChanges = defaultRow != null
                    && (MeasureCalculator.IsMeasureUnitName(defaultRow.UnitName) != measureBase
                        || measureBase && MeasureUnitNames.Classify(defaultRow.UnitName)
                            != (GetSelectedKind() == MeasureKind.Area ? MeasureUnitNameKind.SquareMetre : MeasureUnitNameKind.LinearMetre));
                // An ambiguous metre name being corrected to the selected kind is not treated as a
                // real unit switch, so it skips the stock-movement lock below.
                bool ambiguousCorrection = baseUnitChanges && measureBase
                    && MeasureCalculator.IsAmbiguousMetreCorrection(defaultRow.UnitName, baseUnitName, GetSelectedKind());

                // For a saved item whose base unit really changes, any stock movement blocks the
                // save with a user-facing error.
                if (baseUnitChanges && !_isNewItem && !ambiguousCorrection)
                {
                    using (DatabaseAccess db = new DatabaseAccess())
                    {
                        if (MeasureItemService.HasMovements(db, _aggregate.Header.ItemId))
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.BaseUnitLockedText()));
                    }
                }

                // Units are resolved before any row is updated, because ResolveUnitId may add a
                // unit and reload _units, and GetUnitName reads from that list.
                int baseUnitId = ResolveUnitId(baseUnitName, null);
                // A carton exists only with more than one piece per carton, and a pallet only when
                // a carton exists and at least one carton per pallet is given. An id of 0 tells
                // ApplyUnitFactor to skip that unit.
                int cartonUnitId = piecesPerCarton > 1 ? ResolveUnitId(UiStrings.CartonUnitName(), _msCartonUnit) : 0;
                int palletUnitId = piecesPerCarton > 1 && cartonsPerPallet > 0 ? ResolveUnitId(UiStrings.PalletUnitName(), _msPalletUnit) : 0;

                if (baseUnitChanges)
                {
                    defaultRow.UnitId = baseUnitId;
                    defaultRow.UnitName = GetUnitName(baseUnitId);
                    defaultRow.MarkTouched();
                }
                // No default row yet, so a new grid row is appended and used as the base unit row.
                if (defaultRow == null)
                {
                    AddUnitRow();
                    defaultRow = _unitRows[_unitRows.Count - 1];
                    defaultRow.UnitId = baseUnitId;
                    defaultRow.UnitName = GetUnitName(baseUnitId);
                }
                if (defaultRow.UnitId <= 0 && baseUnitId > 0)
                {
                    defaultRow.UnitId = baseUnitId;
                    defaultRow.UnitName = GetUnitName(baseUnitId);
                }
                // Exactly one default row is kept; marking this one clears the flag on the others.
                if (!defaultRow.IsDefault)
                {
                    defaultRow.IsDefault = true;
                    ClearOtherDefaultUnits(defaultRow);
                }
                EnsureUniqueBarcode(defaultRow);

                // Factors are expressed in base units. Example: perPiece 0.36, 10 pieces per
                // carton, 50 cartons per pallet, measure base (baseFactor 1) gives carton 3.6 and
                // pallet 180. With a piece base (baseFactor 0.36) the same inputs give 10 and 500.
                // Results are rounded to 7 decimals.
                ApplyUnitFactor(cartonUnitId,
                    piecesPerCarton > 1 && baseFactor > 0 ? Math.Round(piecesPerCarton * perPiece / baseFactor, 7) : 0m);
                ApplyUnitFactor(palletUnitId,
                    piecesPerCarton > 1 && cartonsPerPallet > 0 && baseFactor > 0
                        ? Math.Round(piecesPerCarton * cartonsPerPallet * perPiece / baseFactor, 7)
                        : 0m);

                decimal[] measurePrices =
                {
                    ParseDecimal(_msPrice1.Text),
                    ParseDecimal(_msPrice2.Text),
                    ParseDecimal(_msPrice3.Text),
                    ParseDecimal(_msPrice4.Text)
                };
                decimal measureCost = ParseDecimal(_msCost.Text);

                // Without a piece size no unit price can be derived, so existing row prices stay
                // untouched.
                if (perPiece > 0)
                {
                    // ToList takes a snapshot of the rows before any of them are changed. Each
                    // positive measure price overwrites the matching price on every priceable row,
                    // and a zero price leaves that row price as it was.
                    foreach (ItemEditorUnitRow row in GetVisibleUnitRows().Where(IsPriceableUnitRow).ToList())
                    {
                        bool priced = false;
                        if (measurePrices[0] > 0)
                        {
                            row.SalePrice1 = MeasureCalculator.UnitPriceFromMeasurePrice(measurePrices[0], row.UnitFactor, baseFactor);
                            priced = true;
                        }
                        if (measurePrices[1] > 0)
                        {
                            row.SalePrice2 = MeasureCalculator.UnitPriceFromMeasurePrice(measurePrices[1], row.UnitFactor, baseFactor);
                            priced = true;
                        }
                        if (measurePrices[2] > 0)
                        {
                            row.SalePrice3 = MeasureCalculator.UnitPriceFromMeasurePrice(measurePrices[2], row.UnitFactor, baseFactor);
                            priced = true;
                        }
                        if (measurePrices[3] > 0)
                        {
                            row.SalePrice4 = MeasureCalculator.UnitPriceFromMeasurePrice(measurePrices[3], row.UnitFactor, baseFactor);
                            priced = true;
                        }
                        // The cost is copied only while the cost field is shown, so a hidden cost
                        // input never overwrites purchase prices.
                        if (measureCost > 0 && _msCostField.Visibility == Visibility.Visible)
                        {
                            row.PurPrice = MeasureCalculator.UnitPriceFromMeasurePrice(measureCost, row.UnitFactor, baseFactor);
                            priced = true;
                        }

                        // Rows that received no measure price but hold more than one base unit
                        // fall back to factor-based pricing; priced rows are flagged as changed.
                        if (!priced && row.UnitFactor > 1)
                            ApplyUnitFactorPrices(row);
                        else if (priced)
                            row.MarkTouched();
                    }
                }

                // Runs after all row edits so the lookup and the summary reflect the final units.
                SyncUnitLookup();
                UpdateMeasureSummary();
                if (interactive)
                    _toast.Show(UiStrings.MeasureAppliedText(), true);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                if (!interactive)
                    throw;
                ShowIssue(ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, UiStrings.ApplyMeasureOperation(),
                    FormOperationCatalog.ProductCat, null, UiStrings.ApplyMeasureFailedLog(), null, null, null, MelroliaErrorSeverity.Error);
                ShowIssue(UiStrings.ApplyMeasureFailedPrefix()
                    + MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.GenericErrorText(), MelroliaErrorCategory.Inventory));
                if (!interactive)
                    throw;
            }
        }

        /// <summary>
        /// Adds, updates or drops the grid row for one pack unit. A factor of 0 or less removes the
        /// row only if it was added in this session and never saved (negative ItemUnitId). Saved
        /// rows are kept as they are.
        /// </summary>
        private void ApplyUnitFactor(int unitId, decimal factor)
        {
            if (unitId <= 0) return;

            ItemEditorUnitRow row = GetVisibleUnitRows().FirstOrDefault(r => r.UnitId == unitId);
            if (factor <= 0)
            {
                // The rows are looked up among visible rows but removed from _unitRows directly.
                if (row != null && row.RowState == ItemEditRowState.Added && row.ItemUnitId < 0)
                    _unitRows.Remove(row);
                return;
            }

            if (row == null)
            {
                AddUnitRow();
                row = _unitRows[_unitRows.Count - 1];
                row.UnitId = unitId;
                row.UnitName = GetUnitName(unitId);
                row.IsDefault = false;
            }
            if (row.UnitFactor != factor)
                row.UnitFactor = factor;
            EnsureUniqueBarcode(row);
            row.MarkTouched();
        }

        /// <summary>
        /// Fills only an empty primary barcode. Candidates come from
        /// Item.GenerateNextNumericBarcode and are incremented until they differ, ignoring case and
        /// surrounding spaces, from every other row's primary barcode and every alternate barcode
        /// in the grid.
        /// </summary>
        private void EnsureUniqueBarcode(ItemEditorUnitRow row)
        {
            if (row == null || !string.IsNullOrWhiteSpace(row.PrimaryBarcode)) return;

            Item item = new Item();
            string barcode = item.GenerateNextNumericBarcode();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemEditorUnitRow other in _unitRows)
            {
                if (!ReferenceEquals(other, row) && !string.IsNullOrWhiteSpace(other.PrimaryBarcode))
                    used.Add(other.PrimaryBarcode.Trim());

                // Alternates are collected from all rows, including this row's own, while the
                // ReferenceEquals check above excludes only its primary.
                foreach (ItemUnitAltBarcodeDto alternate in other.Alternates)
                {
                    if (!string.IsNullOrWhiteSpace(alternate.Barcode))
                        used.Add(alternate.Barcode.Trim());
                }
            }

            // At most 1000 increments are tried; the last candidate is assigned either way.
            int attempts = 0;
            while (used.Contains(barcode) && attempts++ < 1000)
                barcode = item.IncrementNumericBarcode(barcode);
            row.PrimaryBarcode = barcode;
        }

        /// <summary>
        /// A positive id selected in the combo wins. Otherwise a unit whose trimmed name matches
        /// defaultName, ignoring case, is used. If none matches, the unit is created in the
        /// database, the unit cache is marked dirty, the lookups are reloaded and the search is
        /// repeated.
        /// </summary>
        private int ResolveUnitId(string defaultName, ComboBox combo)
        {
            if (combo != null && combo.SelectedValue is int selectedId && selectedId > 0)
                return selectedId;

            ItemEditorLookupItem unit = _units.FirstOrDefault(u => string.Equals(u.Name?.Trim(), defaultName, StringComparison.OrdinalIgnoreCase));
            if (unit != null)
                return unit.Id;

            // A return value of 0 from AddQuickUnitToDb is treated as a failed insert.
            if (new Units().AddQuickUnitToDb(defaultName) == 0)
                throw new InvalidOperationException(UiStrings.QuickUnitFailedPrefix() + defaultName + UiStrings.QuickUnitFailedSuffix());

            MelroliaCacheInvalidationService.MarkUnitsDirty(UiStrings.QuickUnitCacheReason());
            LoadLookupSources();
            RefreshUnitChoices();

            unit = _units.FirstOrDefault(u => string.Equals(u.Name?.Trim(), defaultName, StringComparison.OrdinalIgnoreCase));
            if (unit == null)
                throw new InvalidOperationException(UiStrings.UnitNotFoundPrefix() + defaultName + UiStrings.UnitNotFoundSuffix());
            return unit.Id;
        }

        private string GetUnitName(int unitId)
        {
            // Unknown ids yield the empty-value text rather than null.
            return _units.FirstOrDefault(u => u.Id == unitId)?.Name ?? UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Rebinds both pack-unit combos to fresh copies of _units after a reload, keeping each
        /// current selection. If a combo had nothing selected, the first unit that matches the
        /// carton or pallet option test is chosen.
        /// </summary>
        private void RefreshUnitChoices()
        {
            if (_msCartonUnit == null) return;

            object cartonValue = _msCartonUnit.SelectedValue;
            object palletValue = _msPalletUnit.SelectedValue;
            _msCartonUnit.ItemsSource = _units.ToList();
            _msPalletUnit.ItemsSource = _units.ToList();
            _msCartonUnit.SelectedValue = cartonValue ?? _units.FirstOrDefault(IsCartonUnitOption)?.Id;
            _msPalletUnit.SelectedValue = palletValue ?? _units.FirstOrDefault(IsPalletUnitOption)?.Id;
        }

        /// <summary>
        /// Rebuilds the summary text from the current inputs, not from the grid, so it can be
        /// called on every edit. It returns early when measure mode is off, the piece size is
        /// missing, or the pack counts are invalid.
        /// </summary>
        private void UpdateMeasureSummary()
        {
            if (_msSummary == null) return;

            if (_msEnabled.IsChecked != true)
            {
                _msSummary.Text = UiStrings.EmptyValueText();
                return;
            }

            MeasureKind kind = GetSelectedKind();
            ItemEditorUnitRow defaultRow = FindDefaultUnitRow();
            // The fix-base control is shown only for area items whose default unit name is
            // classified as an ambiguous metre. Its visibility is set before the size check, so it
            // stays current even when the summary stops early.
            _msFixBase.Visibility = kind == MeasureKind.Area && defaultRow != null
                && MeasureUnitNames.Classify(defaultRow.UnitName) == MeasureUnitNameKind.AmbiguousMetre
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            string symbol = MeasureCalculator.Symbol(kind);
            decimal perPiece = ComputeMeasurePerPiece();
            if (perPiece <= 0)
            {
                _msSummary.Text = kind == MeasureKind.Area ? UiStrings.AreaSizeMissingText() : UiStrings.LengthSizeMissingText();
                return;
            }

            decimal piecesPerCarton = ParseDecimal(_msPiecesPerCarton.Text);
            decimal cartonsPerPallet = ParseDecimal(_msCartonsPerPallet.Text);
            // Uses the same pack-count rule as SaveUnitsAndPrices, but shows the hint in the
            // summary and both tooltips instead of throwing.
            if (piecesPerCarton < 0 || cartonsPerPallet < 0
                || piecesPerCarton != decimal.Truncate(piecesPerCarton) || cartonsPerPallet != decimal.Truncate(cartonsPerPallet))
            {
                _msSummary.Text = UiStrings.InvalidPackCountsHint();
                _msPiecesPerCarton.ToolTip = _msSummary.Text;
                _msCartonsPerPallet.ToolTip = _msSummary.Text;
                return;
            }
            _msPiecesPerCarton.ToolTip = null;
            _msCartonsPerPallet.ToolTip = null;

            // Only the first measure price is previewed. Example: price 50 and perPiece 0.36 show
            // 18 for a piece and 180 for a 10-piece carton.
            decimal price = ParseDecimal(_msPrice1.Text);
            List<string> lines = new List<string>
            {
                UiStrings.PieceLinePrefix() + MeasureCalculator.FormatMeasure(perPiece, kind) + FormatPerUnitPrice(price, perPiece)
            };
            if (piecesPerCarton > 1)
            {
                lines.Add(UiStrings.CartonLinePrefix() + FormatQuantity(piecesPerCarton) + UiStrings.PackMeasureSeparator()
                    + MeasureCalculator.FormatMeasure(perPiece * piecesPerCarton, kind)
                    + FormatPerUnitPrice(price, perPiece * piecesPerCarton));
                if (cartonsPerPallet > 0)
                {
                    lines.Add(UiStrings.PalletLinePrefix() + FormatQuantity(cartonsPerPallet) + UiStrings.PalletPiecesSeparator()
                        + FormatQuantity(piecesPerCarton * cartonsPerPallet) + UiStrings.PackMeasureSeparator()
                        + MeasureCalculator.FormatMeasure(perPiece * piecesPerCarton * cartonsPerPallet, kind)
                        + FormatPerUnitPrice(price, perPiece * piecesPerCarton * cartonsPerPallet));
                }
            }

            // Selling is described as loose when the loose box is checked or a carton holds one
            // piece or fewer.
            string sellMode = _msSellLoose.IsChecked == true || piecesPerCarton <= 1
                ? UiStrings.SellLooseText()
                : UiStrings.SellByCartonPrefix() + FormatQuantity(piecesPerCarton) + UiStrings.SellByCartonSuffix();

            _msSummary.Text = string.Join(UiStrings.SummaryLineSeparator(), lines)
                + Environment.NewLine + sellMode
                + UiStrings.ExampleQuantityPrefix() + symbol + UiStrings.ExampleQuantityInfix()
                + DescribeBreakdown(perPiece, piecesPerCarton, cartonsPerPallet) + UiStrings.PeriodText()
                + (string.IsNullOrEmpty(_msLegacyNotice) ? string.Empty : Environment.NewLine + _msLegacyNotice);
        }

        /// <summary>
        /// Clears and reloads _msSaved and returns the text warning about stock held in non-base
        /// units and about pack factors. New items and databases without the measure schema return
        /// an empty string with _msSaved left null. The three reads share one database connection.
        /// </summary>
        private string BuildLegacyNotice()
        {
            _msSaved = null;
            int itemId = _aggregate?.Header?.ItemId ?? 0;
            if (itemId <= 0 || !MeasureModuleGate.HasSchema())
            {
                UpdateConfirmPacksButton();
                return string.Empty;
            }

            List<KeyValuePair<string, decimal>> balances;
            MeasureItemInfo saved;
            string confirmation;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                balances = MeasureItemService.GetNonBaseBalances(db, itemId);
                saved = MeasureItemService.Load(db, itemId);
                confirmation = MeasureItemService.DescribePackFactorConfirmation(db, saved);
            }
            _msSaved = saved;
            UpdateConfirmPacksButton();

            // An unconfirmed pack factor error takes priority and gets the confirm hint appended.
            // Otherwise the confirmation description is used, which may be null; then only the
            // balance notice is returned.
            string packNotice = MeasureCalculator.UnconfirmedPackFactorError(saved);
            string balanceNotice = balances.Count == 0
                ? string.Empty
                : UiStrings.BalancesNoticePrefix() + string.Join(UiStrings.ListSeparator(), balances.Select(FormatUnitBalance)) + UiStrings.BalancesNoticeSuffix();

            if (packNotice != null)
                packNotice += UiStrings.ConfirmPacksHintSuffix();
            else
                packNotice = confirmation;

            if (packNotice == null)
                return balanceNotice;
            return balanceNotice.Length != 0 ? balanceNotice + Environment.NewLine + packNotice : packNotice;
        }

        /// <summary>
        /// The button is visible whenever a saved item has unconfirmed legacy packs, but it is
        /// enabled only when _msCanConfirmPacks also allows it.
        /// </summary>
        private void UpdateConfirmPacksButton()
        {
            if (_msConfirmPacks == null) return;

            bool hasUnconfirmed = !_isNewItem && _msSaved != null && MeasureCalculator.UnconfirmedLegacyPacks(_msSaved).Count > 0;
            _msConfirmPacks.Visibility = hasUnconfirmed ? Visibility.Visible : Visibility.Collapsed;
            _msConfirmPacks.IsEnabled = hasUnconfirmed && _msCanConfirmPacks;
        }

        /// <summary>
        /// Compares the saved pack factors, keyed by ItemUnitID, with the visible saved rows in the
        /// grid. A different row count, a missing id or a changed factor counts as unsaved.
        /// </summary>
        private bool HasUnsavedUnitChanges()
        {
            if (_msSaved == null) return false;

            Dictionary<int, decimal> savedFactors = new Dictionary<int, decimal>();
            foreach (MeasureUnit unit in _msSaved.Units.Where(IsSavedPackUnit))
                savedFactors[unit.ItemUnitID] = unit.Factor;

            List<ItemEditorUnitRow> rows = GetVisibleUnitRows().Where(IsSavedUnitRow).ToList();
            if (rows.Count != savedFactors.Count)
                return true;

            foreach (ItemEditorUnitRow row in rows)
            {
                if (!savedFactors.TryGetValue(row.ItemUnitId, out decimal factor) || factor != row.UnitFactor)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Confirmation acts on the saved factors, so it is refused while the grid differs from
        /// them. The edit is committed first so a pending cell value is included in that check.
        /// </summary>
        private void ConfirmLegacyPacks()
        {
            try
            {
                int itemId = _aggregate?.Header?.ItemId ?? 0;
                if (_msSaved == null || itemId <= 0) return;

                _unitsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                if (HasUnsavedUnitChanges())
                {
                    ShowIssue(UiStrings.SaveUnitsBeforeConfirmText());
                    return;
                }

                List<MeasureUnit> packs = MeasureCalculator.UnconfirmedLegacyPacks(_msSaved);
                // Nothing left to confirm, so only the notice and summary are refreshed.
                if (packs.Count == 0)
                {
                    _msLegacyNotice = BuildLegacyNotice();
                    UpdateMeasureSummary();
                    return;
                }

                string message = UiStrings.ConfirmPacksPromptPrefix() + _msSaved.ItemName + UiStrings.ConfirmPacksPromptInfix()
                    + MeasureCalculator.PackFactorsText(_msSaved, packs) + UiStrings.PeriodText()
                    + Environment.NewLine + UiStrings.ConfirmPacksPromptNote();
                if (!MelroliaDialogs.Confirm(this, UiStrings.ConfirmPacksTitle(), message, UiStrings.ConfirmButtonText(), UiStrings.CancelButtonText(), false, false))
                    return;

                // After confirming, the notice is rebuilt from the database so _msSaved and the
                // button reflect the new state.
                MeasureItemService.ConfirmPackFactors(itemId);
                _msLegacyNotice = BuildLegacyNotice();
                UpdateMeasureSummary();
                HideIssues();
                _toast.Show(UiStrings.PacksConfirmedText(), true);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowIssue(ex.Message);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, UiStrings.ConfirmPacksOperation(),
                    FormOperationCatalog.ProductCat, null, UiStrings.ConfirmPacksFailedLog(), null, null, null, MelroliaErrorSeverity.Error);
                ShowIssue(UiStrings.ConfirmPacksFailedPrefix()
                    + MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.ConfirmPacksFallbackText(), MelroliaErrorCategory.Inventory));
            }
        }

        /// <summary>
        /// Builds the example for buying 100 measure units. The piece count is CeilPieces of 100 /
        /// perPiece and, unless selling loose, is raised to whole cartons. Example: if that count
        /// is 278 with 10 per carton, it becomes ceiling(27.8) × 10 = 280. Callers must have
        /// checked that perPiece is above 0.
        /// </summary>
        private string DescribeBreakdown(decimal perPiece, decimal piecesPerCarton, decimal cartonsPerPallet)
        {
            decimal pieces = MeasureCalculator.CeilPieces(100m / perPiece);
            if (_msSellLoose.IsChecked != true && piecesPerCarton > 1)
                pieces = decimal.Ceiling(pieces / piecesPerCarton) * piecesPerCarton;

            // Breakdown factors are in pieces: 1 for the piece, piecesPerCarton for the carton,
            // and their product with cartonsPerPallet for the pallet.
            List<MeasureUnit> units = new List<MeasureUnit>
            {
                new MeasureUnit { UnitName = UiStrings.UnknownUnitText(), Factor = 1m }
            };
            if (piecesPerCarton > 1)
                units.Add(new MeasureUnit { UnitName = SelectedUnitName(_msCartonUnit, UiStrings.CartonUnitName()), Factor = piecesPerCarton });
            if (piecesPerCarton > 1 && cartonsPerPallet > 0)
                units.Add(new MeasureUnit { UnitName = SelectedUnitName(_msPalletUnit, UiStrings.PalletUnitName()), Factor = piecesPerCarton * cartonsPerPallet });

            return FormatQuantity(pieces) + UiStrings.BreakdownPrefix()
                + MeasureCalculator.FormatBreakdown(MeasureCalculator.Breakdown(units, pieces)) + UiStrings.ClosingParenthesis();
        }

        /// <summary>
        /// Falls back to the given name when nothing is selected or the selected name is blank.
        /// </summary>
        private static string SelectedUnitName(ComboBox combo, string fallback)
        {
            ItemEditorLookupItem selected = combo?.SelectedItem as ItemEditorLookupItem;
            if (selected == null || string.IsNullOrWhiteSpace(selected.Name))
                return fallback;
            return selected.Name;
        }

        /// <summary>
        /// The negated comparison returns the empty text for zero or negative prices.
        /// </summary>
        private static string FormatPerUnitPrice(decimal price, decimal quantity)
        {
            if (!(price > 0))
                return UiStrings.EmptyValueText();
            return UiStrings.PricePrefix() + (price * quantity).ToString(UiStrings.PriceFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the empty text when either value is not positive. Otherwise it rounds the ratio
        /// to 3 decimals, away from zero (for example 10 / 3 gives 3.333).
        /// </summary>
        private static string FormatRatioText(decimal value, decimal divisor)
        {
            if (value <= 0 || divisor <= 0)
                return UiStrings.EmptyValueText();
            return FormatQuantity(Math.Round(value / divisor, 3, MidpointRounding.AwayFromZero));
        }

        private static string FormatQuantity(decimal value)
        {
            return value.ToString(UiStrings.QuantityFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Normalizes digits, turns the Arabic decimal separator into a period and strips thousands
        /// separators before an invariant-culture parse. Blank or unparsable input yields 0, so
        /// callers cannot tell it apart from a typed zero.
        /// </summary>
        private static decimal ParseDecimal(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0m;

            string normalized = MelroliaFormats.NormalizeDigits(text.Trim())
                .Replace(UiStrings.ArabicDecimalSeparator(), UiStrings.PeriodText())
                .Replace(UiStrings.ThousandsSeparator(), UiStrings.EmptyValueText());
            if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
                return 0m;
            return value;
        }

        /// <summary>
        /// Fixed lookup choices with ids 0 through 4 for the serial number policy list.
        /// </summary>
        private static readonly ItemEditorLookupItem[] SerialPolicyChoices =
        [
            new() { Id = 0, Name = "غير مطلوب" },
            new() { Id = 1, Name = "تلقائي عند البيع/الإخراج" },
            new() { Id = 2, Name = "تلقائي عند الشراء/الإدخال" },
            new() { Id = 3, Name = "يدوي عند البيع/الإخراج" },
            new() { Id = 4, Name = "يدوي عند الشراء/الإدخال" }
        ];

        /// <summary>
        /// Fixed preset labels for the measure setup, listed in display order.
        /// </summary>
        private static readonly string[] MeasurePresets =
        [
            "(متر واحد) * متر مربع",
            "(متر واحد) * متر طولي",
            "(متر واحد) * لفة",
            "(متر واحد) * مفرد",
            "(لفة واحده) * متر مربع",
            "(لفة واحده) * متر طولي",
            "(لفة واحده) * لفة",
            "(لفة واحده) * مفرد",
            "(كرتون واحد) * متر مربع",
            "(كرتون واحد) * متر طولي",
            "(كرتون واحد) * لفة",
            "(كرتون واحد) * مفرد",
            "(كرتون واحد) * كرتون",
        ];

        /// <summary>
        /// Fires once typing pauses: the timer is stopped so it does not repeat, and the list
        /// restarts from the first page.
        /// </summary>
        private void OnSearchDebounceTick(object? sender, EventArgs e)
        {
            _searchDebounce!.Stop();
            _itemsPageIndex = 0;
            RefreshItemsList();
        }

        /// <summary>
        /// Each keystroke restarts the timer, so only the last change in a burst triggers a
        /// refresh.
        /// </summary>
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounce!.Stop();
            _searchDebounce.Start();
        }

        private void OnFirstPageClick(object sender, RoutedEventArgs e) => GoToPage(0);

        private void OnPreviousPageClick(object sender, RoutedEventArgs e) => GoToPage(_itemsPageIndex - 1);

        private void OnNextPageClick(object sender, RoutedEventArgs e) => GoToPage(_itemsPageIndex + 1);

        /// <summary>
        /// Passes int.MaxValue as the page index to request the last page.
        /// </summary>
        private void OnLastPageClick(object sender, RoutedEventArgs e) => GoToPage(int.MaxValue);

        private void OnItemsGridDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditSelectedItem();

        private void OnSaveClick(object sender, RoutedEventArgs e) => Save();

        private void OnNewClick(object sender, RoutedEventArgs e) => StartNewItem();

        private void OnCloseButtonClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        private void ShowScreenGuide()
        {
            MelroliaScreenGuideWindow.ShowForKey(FormOperationCatalog.ProductCat, this, null, null, null, null, null, null);
        }

        /// <summary>
        /// Places an element in a grid cell with a fixed 4,2,4,2 margin and returns the same
        /// element so callers can keep a typed reference.
        /// </summary>
        internal static FrameworkElement AddToGrid(
            Grid grid,
            FrameworkElement element,
            int row,
            int column,
            int columnSpan = 1)
        {
            element.Margin = new System.Windows.Thickness(4, 2, 4, 2);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, columnSpan);
            grid.Children.Add(element);
            return element;
        }

        /// <summary>
        /// Ignored while _suppressDirty is set. Otherwise it hides the item from the point of sale
        /// and zeroes all four sale prices on every unit row, hidden ones included. The
        /// PL_KIND_CHANGED marker is appended to a row's notes only if it is not already there.
        /// </summary>
        private void OnPackagingMaterialChecked(object sender, RoutedEventArgs e)
        {
            if (_suppressDirty) return;

            SelectOrAddCategory();
            if (_chkShowInPos != null)
                _chkShowInPos.IsChecked = false;

            foreach (ItemEditorUnitRow row in _unitRows)
            {
                row.SalePrice1 = 0;
                row.SalePrice2 = 0;
                row.SalePrice3 = 0;
                row.SalePrice4 = 0;

                string notes = (row.Notes ?? string.Empty).Trim();
                if (notes.IndexOf("PL_KIND_CHANGED", StringComparison.OrdinalIgnoreCase) < 0)
                    row.Notes = (notes + " PL_KIND_CHANGED=1").Trim();
            }
        }
    }
}
