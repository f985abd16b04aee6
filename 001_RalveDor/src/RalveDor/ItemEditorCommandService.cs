/*
 * Saves an item-editor aggregate to MySQL for both new and existing items. The aggregate covers
 * the header, units, store levels, alternate barcodes, operational accounts, compositions, scale
 * settings, pharmacy profile and measure spec. Create and Update both call Save, which checks
 * permission, the connection, a measure-unit guard and validation, then copies the aggregate into
 * the shared Item instance's fields and Dt_Units/Dt_Stores tables. The database writes then run in
 * one delegate handed to Db.InTransaction. Units are written first so MapTempUnitId can swap
 * editor unit ids for database ids before store levels, compositions, scale settings and the
 * measure spec use them. After the delegate, caches are invalidated and the item image is saved,
 * and every failure comes back as a result message rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor
{
    /// <summary>
    /// Each save rewrites the fields and DataTables of the single _item held by the instance, so
    /// state from one Create or Update stays in _item until the next call replaces it.
    /// </summary>
    public sealed class ItemEditorCommandService : IItemEditorCommandService
    {
        /// <summary>
        /// Serves as both the row container and the data-access gateway; after Insert, later steps
        /// read _item.ItemID as the id of the new item and write every child row under it.
        /// </summary>
        private readonly Item _item = new Item();

        /// <summary>
        /// Comes from _item, so the raw SQL in this class and the Item methods go through the same
        /// DatabaseAccess object and its ambient transaction.
        /// </summary>
        private RalveDor.Classes.DatabaseAccess Db
        {
            get { return _item.xClsDb; }
        }

        /// <summary>
        /// Passes isUpdate false, so ApplyHeader forces ItemID to 0 and the transaction runs
        /// SaveCreate.
        /// </summary>
        public ItemEditorSaveResult Create(ItemEditorAggregate aggregate)
        {
            return Save(aggregate, false);
        }

        /// <summary>
        /// Passes isUpdate true, so the header's ItemId is kept, the stored aggregate is reloaded
        /// for comparison and SaveUpdate runs.
        /// </summary>
        public ItemEditorSaveResult Update(ItemEditorAggregate aggregate)
        {
            return Save(aggregate, true);
        }

        /// <summary>
        /// Returns a result instead of throwing: Success is set to true only after the
        /// transactional delegate returns, and every early exit or caught exception leaves Success
        /// false with a message.
        /// </summary>
        private ItemEditorSaveResult Save(ItemEditorAggregate aggregate, bool isUpdate)
        {
            // The permission check comes before the null-aggregate check, so a denied user gets
            // the privilege message even for a null aggregate; a null security object counts as
            // denied.
            var security = PermissionService.For(UiStrings.ItemsPermissionKey());
            bool allowed = security != null
                && (isUpdate ? security.CanEdit : security.CanAdd);
            if (!allowed)
            {
                return new ItemEditorSaveResult
                {
                    Message = isUpdate
                        ? UiStrings.NoPrivilegeToEditItems()
                        : UiStrings.NoPrivilegeToAddItems()
                };
            }

            var result = new ItemEditorSaveResult();
            // A null aggregate is reported as an invalid operation, because every later step
            // dereferences aggregate.Header and its collections.
            if (aggregate == null)
            {
                result.Message = UiStrings.InvalidOperationOccurred();
                return result;
            }

            try
            {
                // Stops before any validation query runs when the connection check fails.
                if (!Db.CheckConn())
                {
                    result.Message = UiStrings.FailedToConnectToProgram();
                    return result;
                }

                // Unit-link guard, run only for updates of a stored item when the measure schema
                // exists: it compares the stored base unit with the unit row the editor now sends
                // for the same ItemUnitId.
                if (isUpdate && aggregate.Header.ItemId > 0
                    && MeasureModuleGate.HasSchema())
                {
                    // Loads the measure spec as stored, before any of this save is written, so
                    // BaseUnit reflects the current database state.
                    var originalMeasure = MeasureItemService.Load(Db, aggregate.Header.ItemId);
                    if (originalMeasure != null && originalMeasure.BaseUnit != null)
                    {
                        // Finds the editor row for the stored base unit, ignoring it if the user
                        // deleted it; a deleted or missing row skips the guard.
                        var pieceUnit = aggregate.Units.FirstOrDefault(u =>
                            u.ItemUnitId == originalMeasure.BaseUnit.ItemUnitID
                            && u.RowState != ItemEditRowState.Deleted);
                        // Fires only when the factor is still 1, the linked measure unit id
                        // changed, and MeasureCalculator reports the old unit name and the new one
                        // looked up by SQL as an ambiguous metre correction for this measure kind.
                        if (pieceUnit != null
                            && pieceUnit.UnitFactor == 1m
                            && pieceUnit.UnitId != originalMeasure.BaseUnit.UnitID
                            && MeasureCalculator.IsAmbiguousMetreCorrection(
                                originalMeasure.BaseUnit.UnitName,
                                Convert.ToString(Db.ExecuteScalar(
                                    UiStrings.SelectUnitNameSql(),
                                    new MySqlParameter(UiStrings.UnitLookupParam(), pieceUnit.UnitId))),
                                originalMeasure.Kind))
                        {
                            if (pieceUnit.UnitId != originalMeasure.BaseUnit.UnitID || pieceUnit.UnitFactor != 1m)
                            {
                                // The change is refused only for items with recorded movements; an
                                // item without movements may relink its base unit.
                                var db = MeasureItemService.HasMovements(Db, aggregate.Header.ItemId);
                                if (db)
                                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(UiStrings.ItemHasMovementsCannotChangeUnitLinks()));
                            }
                        }
                    }
                }

                // Validation uses database checks built on _item, so uniqueness-style rules see
                // the same connection as the save.
                var validation = new ItemSaveValidator(new ItemEditorDbChecks(_item)).Validate(aggregate);
                if (!validation.IsValid)
                {
                    // Only Error-severity issues are shown, capped at eight and joined by
                    // newlines; with ten errors, the last two are dropped from the message.
                    result.Message = string.Join(
                        Environment.NewLine,
                        validation.Issues
                            .Where(x => x.Severity == ItemValidationSeverity.Error)
                            .Take(8)
                            .Select(x => x.ToString()));
                    return result;
                }

                // These three calls fill _item and its tables before the transaction starts, so
                // the writes inside the delegate read only from _item and the aggregate.
                ApplyHeader(aggregate, isUpdate);
                ApplyUnitRows(aggregate, isUpdate);
                ApplyStoreRows(aggregate, isUpdate);

                Db.InTransaction(delegate ()
                {
                    // The concurrency check applies only when an update carries a fingerprint
                    // taken at load time; an empty fingerprint turns it off.
                    bool checkFingerprint = isUpdate && aggregate.Header.ItemId > 0
                        && !string.IsNullOrEmpty(aggregate.LoadedFingerprint);
                    if (checkFingerprint)
                    {
                        // Runs the item-row query from MessageTexts inside the transaction; a null
                        // or DBNull result means the row was removed after the editor loaded it.
                        object current = Db.ExecuteScalar(
                            MessageTexts.LockItemRowSql(),
                            new MySqlParameter(UiStrings.ItemIdParam(), MySqlDbType.Int32) { Value = aggregate.Header.ItemId });
                        if (current == null || current == DBNull.Value)
                            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(MessageTexts.ItemNoLongerExists()));
                    }

                    // Create-only duplicate test on the header as placed in _item by ApplyHeader.
                    if (!isUpdate && _item.IsDuplicateForInsert())
                        throw new InvalidOperationException(MessageTexts.ItemAlreadyExists());

                    _item.ValidateAtomicityPreconditions(Db.CurrentAmbientTransaction, false);
                    // Loads the stored aggregate inside the transaction and before SaveUpdate
                    // writes anything, so it holds the pre-save state used for the fingerprint
                    // comparison, the pack-unit comparison in SaveMeasure and the audit diff.
                    ItemEditorAggregate original = isUpdate
                        ? new ItemEditorQueryService(Db).LoadAggregate(_item.ItemID)
                        : null;
                    // An ordinal mismatch between the stored and the loaded fingerprint means the
                    // item changed after this editor read it, so the save is refused with a reload
                    // hint.
                    if (checkFingerprint && original != null
                        && !string.Equals(original.LoadedFingerprint, aggregate.LoadedFingerprint, StringComparison.Ordinal))
                    {
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            string.Concat(MessageTexts.ItemChangedByAnotherUser(), Environment.NewLine, MessageTexts.ReloadItemAndRetry())));
                    }

                    // Header, units and store levels must be written first, because MapTempUnitId
                    // inside them gives the aggregate the real unit ids that the following steps
                    // filter on with ItemUnitId > 0.
                    if (isUpdate)
                    {
                        SaveUpdate(aggregate, result);
                    }
                    else
                    {
                        SaveCreate(aggregate, result);
                    }

                    // Each of these steps replaces its data for the item with the current
                    // aggregate, so the order only matters in that units must already exist.
                    InsertAlternateBarcodes(aggregate);
                    InsertOperationalAccounts(aggregate);
                    SaveCompositions(aggregate);
                    SaveScaleSettings(aggregate);
                    SavePharmacyProfile(aggregate);
                    SaveMeasure(aggregate, original);
                    // Updates log a before/after audit entry and return early, so only new items
                    // reach LogCreated below.
                    if (isUpdate)
                    {
                        ItemAuditTrail.LogUpdated(Db.CurrentAmbientTransaction, _item.ItemID,
                            original, aggregate, UiStrings.Item());
                        return;
                    }

                    ItemAuditTrail.LogCreated(Db.CurrentAmbientTransaction, _item.ItemID,
                        aggregate, UiStrings.Item());
                });

                // Caches are cleared only after the delegate returned without throwing; on an
                // exception the catch blocks run and these lines are skipped.
                MelroliaSerialService.InvalidateCache();
                InvoiceItemBehaviorResolverService.InvalidateItemBehaviorCaches();
                MeasureItemService.Invalidate(_item.ItemID);
                // Resets the row states of the edit tables only after a successful save;
                // Added/Modified/Deleted marks stay in place when the save fails.
                _item.Dt_Units.AcceptChanges();
                _item.Dt_Stores.AcceptChanges();

                result.Success = true;
                // For a new item this is the id produced by Insert, not the 0 sent in the header.
                result.ItemId = _item.ItemID;
                result.Message = isUpdate
                    ? UiStrings.ChangesSavedSuccessfully()
                    : UiStrings.RecordAddedSuccessfully();
                MelroliaCacheInvalidationService.MarkItemsDirty(UiStrings.ItemEditorService());
                // The image is handled after Success is set, so an image failure adds MediaFailed
                // and MediaMessage but does not undo or fail the item save.
                SavePostCommitItemExtras(aggregate, result);
                return result;
            }
            catch (InvalidOperationException ex)
            {
                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(ex,
                    UiStrings.OperationFinishedWithError(),
                    MelroliaErrorCategory.Inventory);
                return result;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    UiStrings.ItemEditorService(),
                    null,
                    UiStrings.InventoryItemEditor(),
                    UiStrings.FailedToSaveItem(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    UiStrings.OperationFinishedWithError(),
                    MelroliaErrorCategory.Inventory);
                return result;
            }
        }

        /// <summary>
        /// Copies the header into _item; the item name is trimmed and a null name becomes empty,
        /// while the code and the Latin name are passed as given.
        /// </summary>
        private void ApplyHeader(ItemEditorAggregate aggregate, bool isUpdate)
        {
            var header = aggregate.Header;
            _item.ItemID = isUpdate ? header.ItemId : 0;
            _item.ItemCode = header.Code;
            _item.ItemName = (header.Name ?? string.Empty).Trim();
            _item.ItemNameLatin = header.LatinName;
            _item.UseLatinNameAsDefault = header.UseLatinAsDefault;
            _item.CategoryID = header.CategoryId;
            _item.ItemType = header.ItemType;
            _item.IsActive = header.IsActive;
            _item.ShowInPos = header.ShowInPos;
            _item.VatExempt = header.VatExempt;
            _item.VatRatePercent = header.VatRatePercent;
        }

        /// <summary>
        /// Builds Dt_Units so that each DataRow's RowState encodes the edit. For example, editor
        /// units A unchanged, B modified, C deleted and D added become rows A Unchanged, B
        /// Modified, C Deleted and D Added. For a new item only Added units are used.
        /// </summary>
        private void ApplyUnitRows(ItemEditorAggregate aggregate, bool isUpdate)
        {
            _item.Data_Get_NewItemUnit();
            DataTable units = _item.Dt_Units;

            if (isUpdate)
            {
                // Existing units go in first, including deleted ones so they can be marked
                // Deleted, but completely empty live rows are left out.
                foreach (var unit in aggregate.Units.Where(u => u.RowState != ItemEditRowState.Added))
                {
                    if (unit.RowState == ItemEditRowState.Deleted || !unit.IsCompletelyEmpty)
                    {
                        units.Rows.Add(RowFromUnit(units, unit, aggregate.Header.ItemId));
                    }
                }

                // AcceptChanges turns the rows just added into Unchanged rows, which is required
                // because DataRow.SetModified works only on Unchanged rows, and because Delete on
                // an Unchanged row keeps it as Deleted where on an Added row it would remove it.
                units.AcceptChanges();
                // Iterates a copied list because Delete and SetModified change the rows during the
                // loop.
                foreach (DataRow row in units.Rows.Cast<DataRow>().ToList())
                {
                    int id = ReadId(row, UiStrings.UnitIdField());
                    // Matches rows back to editor units by ItemUnitId, skipping added units that
                    // may reuse the same number.
                    var unit = aggregate.Units.FirstOrDefault(u => u.ItemUnitId == id && u.RowState != ItemEditRowState.Added);
                    if (unit != null)
                    {
                        if (unit.RowState == ItemEditRowState.Deleted) row.Delete();
                        else if (unit.RowState == ItemEditRowState.Modified) row.SetModified();
                    }
                }
            }
            // Added units are appended after AcceptChanges, so they keep the Added state that
            // SaveCreate and SaveUpdate use to call AddUnit; empty rows are skipped.
            foreach (var unit in aggregate.Units.Where(u => u.RowState == ItemEditRowState.Added))
            {
                if (!unit.IsCompletelyEmpty)
                {
                    units.Rows.Add(RowFromUnit(units, unit, aggregate.Header.ItemId));
                }
            }
        }

        /// <summary>
        /// Fills values by column ordinal, so the table's column order does not matter and columns
        /// not named here stay null. A factor of 0 or -2 is stored as 1, a warranty of -3 months as
        /// 0, and the primary barcode is trimmed.
        /// </summary>
        private static object[] RowFromUnit(DataTable table, ItemUnitDto unit, int itemId)
        {
            var values = new object[table.Columns.Count];
            values[table.Columns[UiStrings.BarcodeField()].Ordinal] = (unit.PrimaryBarcode ?? string.Empty).Trim();
            values[table.Columns[UiStrings.ItemIdField()].Ordinal] = itemId;
            values[table.Columns[UiStrings.UnitIdField()].Ordinal] = unit.ItemUnitId;
            values[table.Columns[UiStrings.MeasureUnitIdField()].Ordinal] = unit.UnitId;
            values[table.Columns[UiStrings.ItemNameField()].Ordinal] = unit.UnitName ?? string.Empty;
            values[table.Columns[UiStrings.UnitFactorField()].Ordinal] = unit.UnitFactor <= 0 ? 1 : unit.UnitFactor;
            values[table.Columns[UiStrings.ColorField()].Ordinal] = unit.Color ?? string.Empty;
            values[table.Columns[UiStrings.SizeField()].Ordinal] = unit.Size ?? string.Empty;
            values[table.Columns[UiStrings.PurchasePriceField()].Ordinal] = unit.PurPrice;
            values[table.Columns[UiStrings.SalePrice1Field()].Ordinal] = unit.SalePrice1;
            values[table.Columns[UiStrings.SalePrice2Field()].Ordinal] = unit.SalePrice2;
            values[table.Columns[UiStrings.SalePrice3Field()].Ordinal] = unit.SalePrice3;
            values[table.Columns[UiStrings.SalePrice4Field()].Ordinal] = unit.SalePrice4;
            values[table.Columns[UiStrings.IsDefaultField()].Ordinal] = unit.IsDefault;
            values[table.Columns[UiStrings.TracksSerialField()].Ordinal] = unit.TracksSerial;
            values[table.Columns[UiStrings.SerialRequiredOnInField()].Ordinal] = unit.SerialRequiredOnIn;
            values[table.Columns[UiStrings.SerialRequiredOnOutField()].Ordinal] = unit.SerialRequiredOnOut;
            values[table.Columns[UiStrings.WarrantyMonthsField()].Ordinal] = Math.Max(0, unit.WarrantyMonths);
            values[table.Columns[UiStrings.NotesField()].Ordinal] = unit.Notes ?? string.Empty;
            return values;
        }

        /// <summary>
        /// Builds Dt_Stores in the same way as ApplyUnitRows, but rows are matched to editor levels
        /// by the pair of item-unit id and store id.
        /// </summary>
        private void ApplyStoreRows(ItemEditorAggregate aggregate, bool isUpdate)
        {
            _item.Data_Get_NewItemStores();
            DataTable stores = _item.Dt_Stores;

            if (isUpdate)
            {
                foreach (var level in aggregate.StoreLevels.Where(l => l.RowState != ItemEditRowState.Added))
                {
                    if (level.RowState == ItemEditRowState.Deleted || !level.IsCompletelyEmpty)
                    {
                        // Deleted levels are kept so they can be marked Deleted below, while live
                        // levels with no data are left out.
                        stores.Rows.Add(RowFromStoreLevel(stores, level, aggregate));
                    }
                }

                stores.AcceptChanges();
                foreach (DataRow row in stores.Rows.Cast<DataRow>().ToList())
                {
                    int unitId = ReadId(row, UiStrings.UnitIdField());
                    int storeId = ReadId(row, UiStrings.StoreIdField());
                    // Rows are found by both keys, since one unit can have a level in several
                    // stores.
                    var level = aggregate.StoreLevels.FirstOrDefault(l => l.ItemUnitId == unitId && l.StoreId == storeId && l.RowState != ItemEditRowState.Added);
                    if (level != null)
                    {
                        if (level.RowState == ItemEditRowState.Deleted) row.Delete();
                        else if (level.RowState == ItemEditRowState.Modified) row.SetModified();
                    }
                }
            }

            foreach (var level in aggregate.StoreLevels.Where(l => l.RowState == ItemEditRowState.Added))
            {
                if (!level.IsCompletelyEmpty)
                {
                    stores.Rows.Add(RowFromStoreLevel(stores, level, aggregate));
                }
            }
        }

        /// <summary>
        /// Looks up the level's unit to copy its measure unit id, barcode and name into the store
        /// row; if no unit matches, it writes 0 and empty strings.
        /// </summary>
        private object[] RowFromStoreLevel(DataTable table, ItemStoreLevelDto level, ItemEditorAggregate aggregate)
        {
            var unit = aggregate.Units.FirstOrDefault(u => u.ItemUnitId == level.ItemUnitId);
            object[] values = new object[table.Columns.Count];
            values[table.Columns[UiStrings.UnitIdField()].Ordinal] = level.ItemUnitId;
            values[table.Columns[UiStrings.StoreIdField()].Ordinal] = level.StoreId;
            values[table.Columns[UiStrings.MeasureUnitIdField()].Ordinal] = unit == null ? 0 : unit.UnitId;
            // The opening quantity goes into the QuantityAltField column, which
            // RowOpeningMaterialChanged later reads back for comparison.
            values[table.Columns[UiStrings.QuantityAltField()].Ordinal] = level.OpeningQty;
            values[table.Columns[UiStrings.MinQtyField()].Ordinal] = level.MinQty;
            values[table.Columns[UiStrings.MaxQtyField()].Ordinal] = level.MaxQty;
            values[table.Columns[UiStrings.ReorderQtyField()].Ordinal] = level.ReorderQty;
            values[table.Columns[UiStrings.StoreBarcodeField()].Ordinal] = unit == null ? string.Empty : unit.PrimaryBarcode ?? string.Empty;
            values[table.Columns[UiStrings.ItemNameField()].Ordinal] = unit == null ? string.Empty : unit.UnitName ?? string.Empty;
            return values;
        }

        private void SaveCreate(ItemEditorAggregate aggregate, ItemEditorSaveResult result)
        {
            // Reject duplicate barcodes before the item row is inserted.
            foreach (DataRow unitRowProbe in _item.Dt_Units.Rows)
            {
                // Blank barcodes are skipped, so several units may be inserted without a barcode.
                string probeBarcode = ReadString(unitRowProbe, UiStrings.BarcodeField());
                if (string.IsNullOrWhiteSpace(probeBarcode)) continue;
                if (_item.IsDuplicateForInsert(probeBarcode))
                {
                    throw new InvalidOperationException(
                        UiStrings.DuplicateBarcodePrefix() + probeBarcode
                        + UiStrings.DuplicateBarcodeSuffix());
                }
            }

            // Insert runs only after every unit barcode passed the duplicate test, so a conflict
            // throws before the item row is written.
            _item.Insert();

            foreach (DataRow row in _item.Dt_Units.Rows)
            {
                // The editor's id for the unit is read before AddUnit so that store rows and
                // aggregate references can be moved to the new id.
                int oldId = ReadId(row, UiStrings.UnitIdField());
                row[UiStrings.ItemIdField()] = _item.ItemID;
                int newId = _item.AddUnit(row);
                // Written back into the row so later steps reading Dt_Units see the database id.
                row[UiStrings.UnitIdField()] = newId;
                MapTempUnitId(aggregate, result, oldId, newId);
                // An id of 0 is not treated as a temporary id: store rows with unit id 0 are not
                // repointed here and are rejected by the next loop.
                if (oldId != 0)
                {
                    foreach (DataRow store in _item.Dt_Stores.Rows)
                    {
                        if (store.RowState != DataRowState.Deleted && ReadId(store, UiStrings.UnitIdField()) == oldId)
                            store[UiStrings.UnitIdField()] = newId;
                    }
                }
            }

            foreach (DataRow row in _item.Dt_Stores.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                int unitId = ReadId(row, UiStrings.UnitIdField());
                // Every store row must point at a saved unit by now; a remaining 0 or negative id
                // aborts the save.
                if (unitId <= 0)
                {
                    throw new InvalidOperationException(UiStrings.InvalidUnitForStoreRow());
                }

                // Sets _item.ItemUnitRef for this unit before the row's transaction and store
                // level are written.
                ResolveUnitRef(unitId);
                _item.AddTransaction(row);
                _item.UpsertStoreLevel(row);
            }

            // Runs once after all store rows so the opening entry reflects every level of the new
            // item; no rebase cutoff is given for a new item.
            RalveDor.Classes.ItemOpeningStockPostingService.SyncOpeningEntryForItem(
                Db.CurrentAmbientTransaction,
                _item.ItemID,
                _item.ItemName);
        }

        private void SaveUpdate(ItemEditorAggregate aggregate, ItemEditorSaveResult result)
        {
            // The header is updated first, then rows are split by state up front so later writes
            // to row columns cannot change which list a row falls in.
            _item.Update();

            var changedUnits = _item.Dt_Units.Rows.Cast<DataRow>()
                .Where(r => r.RowState == DataRowState.Added || r.RowState == DataRowState.Modified)
                .ToList();
            var deletedUnits = _item.Dt_Units.Rows.Cast<DataRow>()
                .Where(r => r.RowState == DataRowState.Deleted)
                .ToList();

            foreach (DataRow row in changedUnits)
            {
                string probeBarcode = ReadString(row, UiStrings.BarcodeField());

                // Added units get the item id, a duplicate-barcode test against all items, a new
                // database id and the same repointing of store rows and aggregate references as in
                // SaveCreate.
                if (row.RowState == DataRowState.Added)
                {
                    row[UiStrings.ItemIdField()] = _item.ItemID;
                    if (!string.IsNullOrWhiteSpace(probeBarcode) && _item.IsDuplicateForInsert(probeBarcode))
                    {
                        throw new InvalidOperationException(
                            UiStrings.DuplicateBarcodePrefix() + probeBarcode
                            + UiStrings.DuplicateBarcodeSuffix());
                    }
                    int oldId = ReadId(row, UiStrings.UnitIdField());
                    int newId = _item.AddUnit(row);
                    row[UiStrings.UnitIdField()] = newId;
                    MapTempUnitId(aggregate, result, oldId, newId);
                    foreach (DataRow store in _item.Dt_Stores.Rows)
                    {
                        if (store.RowState != DataRowState.Deleted && ReadId(store, UiStrings.UnitIdField()) == oldId)
                            store[UiStrings.UnitIdField()] = newId;
                    }
                }
                else
                {
                    // Modified units are tested with their own id, so a barcode they already hold
                    // is not counted as a duplicate of itself.
                    int unitId = ReadId(row, UiStrings.UnitIdField());
                    if (!string.IsNullOrWhiteSpace(probeBarcode) && _item.IsBarcodeDuplicateForUpdate(probeBarcode, unitId))
                    {
                        throw new InvalidOperationException(
                            UiStrings.DuplicateBarcodePrefix() + probeBarcode
                            + UiStrings.DuplicateBarcodeSuffix());
                    }
                    _item.UpdateUnit(row);
                }
            }

            foreach (DataRow row in deletedUnits)
            {
                // A Deleted row's current values cannot be read, so the id comes from
                // DataRowVersion.Original.
                int unitId = Convert.ToInt32(row[UiStrings.UnitIdField(), DataRowVersion.Original]);
                _item.DeleteUnit(unitId);
            }

            var changedStores = _item.Dt_Stores.Rows.Cast<DataRow>()
                .Where(r => r.RowState == DataRowState.Added || r.RowState == DataRowState.Modified)
                .ToList();
            var deletedStores = _item.Dt_Stores.Rows.Cast<DataRow>()
                .Where(r => r.RowState == DataRowState.Deleted)
                .ToList();

            // Holds the earliest prior opening date among existing rows whose opening quantity
            // changed; with prior dates D1 later than D2 it ends as D2, and it stays null when no
            // such row has a prior date.
            DateTime? rebaseCutoff = null;
            foreach (DataRow row in changedStores)
            {
                bool wasAdded = row.RowState == DataRowState.Added;
                // A new store row always gets an opening transaction; an existing one does so only
                // when its opening quantity differs from the loaded value.
                bool qualifiesAsChanged = wasAdded || RowOpeningMaterialChanged(aggregate, row);
                DateTime? priorOpeningDate = null;
                // For a changed existing row, the date of the opening transaction being replaced
                // is read before that transaction is deleted, then passed to AddTransaction so the
                // new one keeps that date.
                if (!wasAdded && qualifiesAsChanged)
                {
                    int unitId = ReadId(row, UiStrings.UnitIdField());
                    int storeId = ReadId(row, UiStrings.StoreIdField());
                    priorOpeningDate = _item.ResolveOpeningReplacementDate(unitId, storeId);
                    if (priorOpeningDate.HasValue)
                    {
                        // Active cutoff = earliest (strictest) prior date among
                        // material opening-changed rows; new/unrelated rows ignored.
                        if (!rebaseCutoff.HasValue || priorOpeningDate.Value < rebaseCutoff.Value)
                            rebaseCutoff = priorOpeningDate;
                    }
                    _item.DeleteTransactionByType(unitId, storeId);
                }
                if (qualifiesAsChanged)
                {
                    ResolveUnitRef(ReadId(row, UiStrings.UnitIdField()));
                    _item.AddTransaction(row, null, priorOpeningDate);
                }
                // The level is upserted for every added or modified row, so min, max and reorder
                // edits are saved even when the opening quantity is untouched.
                _item.UpsertStoreLevel(row);
            }

            foreach (DataRow row in deletedStores)
            {
                // Deleted store rows also read Original values; both the opening transaction and
                // the level for that unit and store are removed.
                int unitId = Convert.ToInt32(row[UiStrings.UnitIdField(), DataRowVersion.Original]);
                int storeId = Convert.ToInt32(row[UiStrings.StoreIdField(), DataRowVersion.Original]);
                _item.DeleteTransaction(unitId, storeId);
                _item.DeleteLevel(unitId, storeId);
            }

            // The cutoff lets the opening entry be rebuilt from the earliest changed opening date;
            // null means no changed existing row supplied a date.
            RalveDor.Classes.ItemOpeningStockPostingService.SyncOpeningEntryForItem(
                Db.CurrentAmbientTransaction,
                _item.ItemID,
                _item.ItemName,
                rebaseCutoff);
        }

        /// <summary>
        /// Returns true when the row's opening quantity, rounded to 7 decimals away from zero,
        /// differs from the level's OriginalOpeningQty. For example, 5.00000001 against 5 is
        /// unchanged because both round to 5.0000000, while 5.0000001 against 5 counts as changed.
        /// </summary>
        private static bool RowOpeningMaterialChanged(ItemEditorAggregate aggregate, DataRow row)
        {
            int unitId = ReadId(row, UiStrings.UnitIdField());
            int storeId = ReadId(row, UiStrings.StoreIdField());
            var level = aggregate.StoreLevels.FirstOrDefault(l =>
                l.ItemUnitId == unitId && l.StoreId == storeId
                && l.RowState != ItemEditRowState.Deleted);
            // A missing or deleted level is treated as changed, so the opening transaction is
            // rebuilt.
            if (level == null) return true; // row no longer tracked → material change
            // Reads 0 when the column is absent or null, so such rows compare as an opening of 0.
            decimal current = TryReadDecimal(row, UiStrings.QuantityAltField());
            return Math.Round(current, 7, MidpointRounding.AwayFromZero)
                != Math.Round(level.OriginalOpeningQty, 7, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Makes sure the unit row has a positive reference and sets _item.ItemUnitRef to it. When
        /// the stored value is 0 or negative, a new reference is generated by _item, written to the
        /// unit row and read again; if it is still not positive the save aborts.
        /// </summary>
        private void ResolveUnitRef(int unitId)
        {
            if (unitId <= 0)
            {
                throw new InvalidOperationException(UiStrings.InvalidUnitForStoreRow());
            }

            long itemUnitRef = ItemUnitRef(unitId);
            if (itemUnitRef <= 0)
            {
                _item.NewItemUnitRef();
                Db.RunSql(
                    UiStrings.UpdateItemUnitRefSql(),
                    new MySqlParameter(UiStrings.RefParam(), MySqlDbType.Int64) { Value = _item.ItemUnitRef },
                    new MySqlParameter(UiStrings.ItemUnitIdParam(), MySqlDbType.Int32) { Value = unitId });
                // Read again from the database rather than trusting _item.ItemUnitRef, so the
                // value used is the one actually stored.
                itemUnitRef = ItemUnitRef(unitId);
            }

            if (itemUnitRef <= 0)
            {
                throw new InvalidOperationException(UiStrings.ItemUnitRefMissing());
            }

            _item.ItemUnitRef = itemUnitRef;
        }

        /// <summary>
        /// Throws when no unit row exists or the column is NULL, so only a stored value of 0 or
        /// less reaches the allocation path in ResolveUnitRef.
        /// </summary>
        private long ItemUnitRef(int unitId)
        {
            object raw = Db.ExecuteScalar(
                UiStrings.SelectItemUnitRefSql(),
                new MySqlParameter(UiStrings.ItemUnitIdParam(), MySqlDbType.Int32) { Value = unitId });
            if (raw == null || raw == DBNull.Value)
            {
                throw new InvalidOperationException(UiStrings.ItemUnitNotFound());
            }

            return Convert.ToInt64(raw);
        }

        /// <summary>
        /// Replaces an editor unit id with its database id across the whole aggregate so later
        /// steps write the real id. For example, oldId 900 and newId 57 record map[900] = 57 and
        /// change units, store levels, composition parents and lines, scale settings and the
        /// measure sale-round unit from 900 to 57. Nothing changes when the ids match or newId is
        /// not positive.
        /// </summary>
        private static void MapTempUnitId(ItemEditorAggregate aggregate, ItemEditorSaveResult result, int oldId, int newId)
        {
            if (oldId == newId || newId <= 0) return;
            // An old id of 0 is not recorded in TempUnitIdMap, though references holding 0 are
            // still rewritten.
            if (oldId != 0)
            {
                result.TempUnitIdMap[oldId] = newId;
            }

            foreach (var unit in aggregate.Units.Where(u => u.ItemUnitId == oldId))
            {
                unit.ItemUnitId = newId;
            }

            foreach (var level in aggregate.StoreLevels.Where(l => l.ItemUnitId == oldId))
            {
                level.ItemUnitId = newId;
            }

            foreach (var composition in aggregate.Compositions ?? Enumerable.Empty<ItemCompositionDto>())
            {
                if (composition.ParentItemUnitId == oldId)
                {
                    composition.ParentItemUnitId = newId;
                }

                foreach (var line in composition.Lines.Where(l => l.ComponentItemUnitId == oldId))
                {
                    line.ComponentItemUnitId = newId;
                }
            }

            foreach (var scaleSetting in aggregate.ScaleSettings.Where(s => s.ItemUnitId == oldId))
            {
                scaleSetting.ItemUnitId = newId;
            }

            if (aggregate.Measure != null
                && aggregate.Measure.SaleRoundItemUnitId == oldId)
            {
                aggregate.Measure.SaleRoundItemUnitId = newId;
            }
        }

        /// <summary>
        /// For each live unit with a database id, removes its alternate barcodes and inserts the
        /// current list again. Deleted units are skipped, so their alternate barcodes are not
        /// touched here.
        /// </summary>
        private void InsertAlternateBarcodes(ItemEditorAggregate aggregate)
        {
            foreach (var unit in aggregate.Units
                         .Where(u => u.RowState != ItemEditRowState.Deleted && !u.IsCompletelyEmpty && u.ItemUnitId > 0)
                         .ToList())
            {
                Db.RunSql(UiStrings.DeleteAltBarcodesSql(),
                    new MySqlParameter(UiStrings.ItemUnitParam(), unit.ItemUnitId));

                foreach (var alt in unit.AlternateBarcodes)
                {
                    // Barcodes are trimmed, and blank entries are dropped rather than stored.
                    string barcode = (alt.Barcode ?? string.Empty).Trim();
                    if (barcode.Length == 0)
                    {
                        continue;
                    }

                    // Uses the same duplicate test as modified units, with the unit's own id,
                    // before each insert.
                    if (_item.IsBarcodeDuplicateForUpdate(barcode, unit.ItemUnitId))
                    {
                        throw new InvalidOperationException(
                            UiStrings.AltBarcodeDuplicatePrefix() + barcode + UiStrings.AltBarcodeDuplicateSuffix());
                    }

                    Db.RunSql(UiStrings.InsertAltBarcodeSql(),
                        new MySqlParameter(UiStrings.ItemUnitParam(), unit.ItemUnitId),
                        new MySqlParameter(UiStrings.BarcodeParam(), barcode),
                        new MySqlParameter(UiStrings.ActiveParam(), alt.IsActive),
                        new MySqlParameter(UiStrings.NotesParam(), alt.Notes ?? string.Empty));
                }
            }
        }

        /// <summary>
        /// Removes the item's account row and inserts at most one new row; a null accounts object
        /// leaves the item with none.
        /// </summary>
        private void InsertOperationalAccounts(ItemEditorAggregate aggregate)
        {
            Db.RunSql(UiStrings.DeleteOperationalAccountsSql(),
                new MySqlParameter(UiStrings.ItemIdParam(), _item.ItemID));

            ItemOperationalAccountsDto acc = aggregate.OperationalAccounts;
            if (acc == null)
            {
                return;
            }

            int revAcc = acc.RevenueAccountId;
            int expAcc = acc.ExpenseAccountId;
            int costCenterId = acc.CostCenterId;
            int rawMatAcc = acc.RawMaterialInventoryAccountId;
            string notes = (acc.Notes ?? string.Empty).Trim();
            // The stored active flag needs both IsActive and at least one value set: an account, a
            // cost center or notes.
            bool enabledHasAccount = acc.IsActive && (revAcc > 0 || expAcc > 0 || costCenterId > 0 || rawMatAcc > 0 || notes.Length > 0);
            // Auto-post is set only for an expense account without a revenue account. For example,
            // revenue 0 and expense 12 give true, while revenue 5 and expense 0 give false.
            bool resetAutoPost = expAcc > 0 && revAcc <= 0;

            // An item cannot carry both a revenue and an expense account; this aborts the whole
            // save.
            if (revAcc > 0 && expAcc > 0)
            {
                throw new InvalidOperationException(UiStrings.RevenueAndExpenseConflict());
            }

            // When nothing is filled in, no row is inserted, so the item ends with no account row.
            if (!(revAcc > 0 || expAcc > 0 || costCenterId > 0 || rawMatAcc > 0 || notes.Length > 0) && !enabledHasAccount && !resetAutoPost)
            {
                return;
            }

            // Ids of 0 or less and empty notes are sent as DBNull rather than 0 or an empty
            // string.
            var parms = new System.Collections.Generic.List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.ItemIdParam(), _item.ItemID),
                new MySqlParameter(UiStrings.RevenueAccountParam(), revAcc > 0 ? (object)revAcc : DBNull.Value),
                new MySqlParameter(UiStrings.ExpenseAccountParam(), expAcc > 0 ? (object)expAcc : DBNull.Value),
                new MySqlParameter(UiStrings.CostCenterParam(), costCenterId > 0 ? (object)costCenterId : DBNull.Value),
                new MySqlParameter(UiStrings.NotesParam(), notes.Length > 0 ? (object)notes : DBNull.Value),
                new MySqlParameter(UiStrings.ActiveParam(), enabledHasAccount),
                new MySqlParameter(UiStrings.AutoPostParam(), resetAutoPost)
            };
            parms.Add(new MySqlParameter(UiStrings.RawMaterialAccountParam(), rawMatAcc > 0 ? (object)rawMatAcc : DBNull.Value));

            Db.RunSql(UiStrings.InsertOperationalAccountsSql(), parms.ToArray());
        }

        /// <summary>
        /// Builds parent-to-components edges from the aggregate's other compositions, leaving out
        /// the one being saved, so the cycle guard also sees links that are not yet written. For
        /// example, compositions with parent 7 holding components 8 and 8, and parent 9 holding
        /// component 7, give 7→[8] and 9→[7] when saving parent 5. Lines with no component or a
        /// quantity of 0 or less are ignored.
        /// </summary>
        private static Dictionary<int, List<int>> OtherCompositionEdges(ItemEditorAggregate aggregate, int upsertingParentItemUnitId)
        {
            var edges = new Dictionary<int, List<int>>();

            if (aggregate == null || aggregate.Compositions == null)
            {
                return edges;
            }

            foreach (ItemCompositionDto comp in aggregate.Compositions)
            {
                if (comp == null || comp.Mode == ItemCompositionMode.None || comp.ParentItemUnitId <= 0)
                {
                    continue;
                }

                if (comp.ParentItemUnitId == upsertingParentItemUnitId)
                {
                    continue;
                }

                if (comp.Lines == null)
                {
                    continue;
                }

                var distinctComponents = comp.Lines
                    .Where(l => l != null && l.ComponentItemUnitId > 0 && l.Qty > 0m)
                    .Select(l => l.ComponentItemUnitId)
                    .Distinct()
                    .ToList();

                if (distinctComponents.Count > 0)
                {
                    edges[comp.ParentItemUnitId] = distinctComponents;
                }
            }

            return edges;
        }

        private void SaveCompositions(ItemEditorAggregate aggregate)
        {
            // Lines are deleted before their composition headers, then every valid composition is
            // inserted again.
            Db.RunSql(UiStrings.DeleteCompositionLinesSql(),
                new MySqlParameter(UiStrings.ItemIdParam(), _item.ItemID));
            Db.RunSql(UiStrings.DeleteCompositionsSql(),
                new MySqlParameter(UiStrings.ItemIdParam(), _item.ItemID));

            if (aggregate.Compositions == null)
            {
                return;
            }

            // Only compositions whose parent is a live, non-empty unit with a database id are
            // saved; the rest are dropped silently.
            var validParentIds = aggregate.Units
                .Where(u => u.RowState != ItemEditRowState.Deleted && !u.IsCompletelyEmpty && u.ItemUnitId > 0)
                .Select(u => u.ItemUnitId)
                .Distinct()
                .ToList();

            foreach (var comp in aggregate.Compositions
                         .Where(c => c != null && c.Mode != ItemCompositionMode.None
                                     && validParentIds.Contains(c.ParentItemUnitId))
                         .OrderBy(c => (int)c.Mode).ThenBy(c => c.ParentItemUnitId))
            {
                var parent = aggregate.Units.FirstOrDefault(u => u.ItemUnitId == comp.ParentItemUnitId);
                var lines = comp.Lines
                    .Where(l => l != null && l.ComponentItemUnitId > 0 && l.Qty > 0m)
                    .OrderBy(l => l.SortOrder)
                    .ToList();
                // A composition with no usable lines is not stored at all.
                if (lines.Count == 0) continue;

                string compName = string.IsNullOrWhiteSpace(comp.Name)
                    ? (comp.Mode == ItemCompositionMode.Bundle ? UiStrings.Bundle() : UiStrings.Kit())
                    : comp.Name.Trim();

                // Runs before the insert, so a cycle found through the database or through
                // OtherCompositionEdges aborts the save.
                ItemCompositionCycleGuard.EnsureNoCycle(
                    Db,
                    comp.ParentItemUnitId,
                    lines.Select(l => l.ComponentItemUnitId),
                    OtherCompositionEdges(aggregate, comp.ParentItemUnitId));

                bool hasBundleSalePriceCol = MelroliaSchemaContract.HasBundleSalePriceColumn(Db);

                // A price is kept only for bundles with a positive sale price; kits always send 0.
                decimal tmplPrice = (comp.Mode == ItemCompositionMode.Bundle && comp.BundleSalePrice > 0m)
                    ? comp.BundleSalePrice : 0m;

                // The schema check picks the insert with or without the bundle price column, and
                // the price parameter is added only in the first case.
                string compSql =
                    hasBundleSalePriceCol
                    ? UiStrings.InsertCompositionWithPriceSql()
                    : UiStrings.InsertCompositionSql();
                string tmplCaption = string.IsNullOrWhiteSpace(comp.PickerCaption)
                    ? DefaultPickerCaption(aggregate, parent, compName)
                    : comp.PickerCaption.Trim();
                string compVarCode = string.IsNullOrWhiteSpace(comp.SaleVariantCode)
                    ? DefaultSaleVariantCode(aggregate, comp.ParentItemUnitId, (int)comp.Mode)
                    : comp.SaleVariantCode.Trim();
                string compVarBarcode = string.IsNullOrWhiteSpace(comp.SaleVariantBarcode)
                    ? DefaultSaleVariantBarcode(parent, comp.ParentItemUnitId, (int)comp.Mode)
                    : comp.SaleVariantBarcode.Trim();

                var compParms = new List<MySqlParameter>
                {
                    new MySqlParameter(UiStrings.ParentUnitParam(), comp.ParentItemUnitId),
                    new MySqlParameter(UiStrings.ModeParam(), (int)comp.Mode),
                    new MySqlParameter(UiStrings.NameParam(), compName),
                    new MySqlParameter(UiStrings.CaptionParam(), tmplCaption),
                    new MySqlParameter(UiStrings.VariantCodeParam(), compVarCode),
                    new MySqlParameter(UiStrings.VariantBarcodeParam(), compVarBarcode),
                    new MySqlParameter(UiStrings.OutputQtyParam(), comp.OutputQty <= 0 ? 1m : comp.OutputQty),
                    new MySqlParameter(UiStrings.ActiveParam(), comp.IsActive),
                    new MySqlParameter(UiStrings.NotesParam(), string.IsNullOrWhiteSpace(comp.Notes) ? (object)DBNull.Value : comp.Notes.Trim())
                };
                if (hasBundleSalePriceCol)
                {
                    compParms.Add(new MySqlParameter(UiStrings.BundleSalePriceParam(), tmplPrice));
                }
                // The insert SQL returns the new composition id, which every line row references.
                long compId = Convert.ToInt64(Db.ExecuteScalar(
                    compSql, compParms.ToArray()));

                int lineSort = 1;
                foreach (var l in lines)
                {
                    // A line with SortOrder 0 or less takes the running position. For example,
                    // sorted lines with SortOrder 0, 0 and 5 are stored as 1, 2 and 5.
                    Db.RunSql(UiStrings.InsertCompositionLineSql(),
                        new MySqlParameter(UiStrings.CompositionIdParam(), compId),
                        new MySqlParameter(UiStrings.ComponentUnitParam(), l.ComponentItemUnitId),
                        new MySqlParameter(UiStrings.QtyParam(), l.Qty),
                        new MySqlParameter(UiStrings.WastePctParam(), l.WastePct),
                        new MySqlParameter(UiStrings.SortOrderParam(), l.SortOrder > 0 ? l.SortOrder : lineSort),
                        new MySqlParameter(UiStrings.PricingModeParam(), l.PricingMode),
                        new MySqlParameter(UiStrings.LineDiscountPctParam(), l.LineDiscountPct),
                        new MySqlParameter(UiStrings.LineDiscountValueParam(), l.LineDiscountValue),
                        new MySqlParameter(UiStrings.IsFreeParam(), l.IsFree),
                        new MySqlParameter(UiStrings.NotesParam(), string.IsNullOrWhiteSpace(l.Notes) ? (object)DBNull.Value : l.Notes.Trim()));
                    lineSort++;
                }

                // Only active kits of recipe-type items update the derived recipe cost, with an
                // output quantity of 0 or less treated as 1.
                if (comp.Mode == ItemCompositionMode.Kit && comp.IsActive && aggregate.Header != null && aggregate.Header.ItemType == ItemTypePolicy.Recipe)
                {
                    decimal cyc = comp.OutputQty <= 0 ? 1m : comp.OutputQty;
                    RecipeImportService.SyncDerivedRecipeCost(
                        Db,
                        comp.ParentItemUnitId,
                        cyc,
                        lines.Select(l => new RecipeLineDraft
                        {
                            ComponentItemUnitId = l.ComponentItemUnitId,
                            Qty = l.Qty,
                            WastePct = l.WastePct,
                            IsFree = l.IsFree
                        }),
                        0);
                }
            }
        }

        /// <summary>
        /// A custom composition name is used as the caption; the default Bundle or Kit name is
        /// replaced by the effective item name and the unit name joined by the separator, then by
        /// the item name alone, then by the default name.
        /// </summary>
        private static string DefaultPickerCaption(ItemEditorAggregate aggregate, ItemUnitDto parent, string compName)
        {
            if (!string.IsNullOrWhiteSpace(compName) && compName != UiStrings.Bundle() && compName != UiStrings.Kit())
            {
                return compName;
            }

            string itemName = Item.ResolveEffectiveItemName(aggregate.Header.Name, aggregate.Header.LatinName, aggregate.Header.UseLatinAsDefault) ?? string.Empty;
            string unitName = parent == null ? string.Empty : parent.UnitName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(itemName) && !string.IsNullOrWhiteSpace(unitName))
            {
                return itemName.Trim() + UiStrings.CaptionSeparator() + unitName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(itemName))
            {
                return itemName.Trim();
            }

            return compName;
        }

        /// <summary>
        /// Uses the item code, or the prefix plus the unit id when the code is blank, followed by a
        /// suffix chosen by mode.
        /// </summary>
        private string DefaultSaleVariantCode(ItemEditorAggregate aggregate, int unitId, int mode)
        {
            string code = (aggregate.Header.Code ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                code = UiStrings.VariantCodePrefix() + unitId.ToString();
            }

            return code + (mode == (int)ItemCompositionMode.Bundle ? UiStrings.BundleVariantSuffix() : UiStrings.KitVariantSuffix());
        }

        /// <summary>
        /// Uses the parent unit's primary barcode, or the prefix plus the unit id formatted with
        /// IntegerFormat, followed by a suffix chosen by mode.
        /// </summary>
        private static string DefaultSaleVariantBarcode(ItemUnitDto inUnit, int unitId, int mode)
        {
            string barcodeText = (inUnit == null ? string.Empty : inUnit.PrimaryBarcode ?? string.Empty).Trim();
            if (barcodeText.Length == 0)
            {
                barcodeText = UiStrings.VariantCodePrefix() + unitId.ToString(UiStrings.IntegerFormat());
            }

            return barcodeText + (mode == (int)ItemCompositionMode.Bundle ? UiStrings.BundleBarcodeSuffix() : UiStrings.KitBarcodeSuffix());
        }

        private void SaveScaleSettings(ItemEditorAggregate aggregate)
        {
            // Rows without a positive unit id are dropped; a null or empty list still calls the
            // save below with an empty table.
            var rows = (aggregate.ScaleSettings ?? new List<ItemScaleSettingDto>())
                .Where(r => r != null && r.ItemUnitId > 0)
                .ToList();

            var scaleSupport = new ScaleLabelSupportService(Db);
            DataTable dt = scaleSupport.CreateEmptyItemScaleSettingsTable();
            foreach (ItemScaleSettingDto r in rows)
            {
                DataRow row = dt.NewRow();
                row[UiStrings.UnitIdField()] = r.ItemUnitId;
                row[UiStrings.ScaleProfileIdField()] = r.ScaleProfileId;
                row[UiStrings.ScalePluField()] = r.ScalePlu ?? string.Empty;
                row[UiStrings.LabelPrintNameField()] = r.LabelPrintName ?? string.Empty;
                row[UiStrings.AcceptScaleLabelField()] = r.AcceptScaleLabel;
                row[UiStrings.AllowManualSaleField()] = r.AllowManualSale;
                row[UiStrings.PreventMergeLinesField()] = r.PreventMergeLines;
                row[UiStrings.PriceSourceField()] = r.PriceSource;
                row[UiStrings.IsActiveField()] = r.IsActive;
                row[UiStrings.NotesField()] = r.Notes ?? string.Empty;
                dt.Rows.Add(row);
            }

            // The whole table for the item is handed over at once inside the current ambient
            // transaction.
            scaleSupport.SaveItemScaleSettingsForItem(_item.ItemID, dt, Db.CurrentAmbientTransaction, true);
        }

        private void SavePharmacyProfile(ItemEditorAggregate aggregate)
        {
            ItemPharmacyProfileDto pharma = aggregate.Pharmacy;
            // A null profile skips this step, leaving any stored profile as it is.
            if (pharma == null) return;
            var toSave = new RalveDor.AppForms.Items.ItemPharmacyProfile
            {
                ItemID = _item.ItemID,
                IsEnabled = pharma.IsEnabled,
                ScientificName = (pharma.ScientificName ?? string.Empty).Trim(),
                ActiveIngredient = (pharma.ActiveIngredient ?? string.Empty).Trim(),
                Concentration = (pharma.Concentration ?? string.Empty).Trim(),
                Alternatives = (pharma.Alternatives ?? string.Empty).Trim(),
                Dosage = (pharma.Dosage ?? string.Empty).Trim(),
                Manufacturer = (pharma.Manufacturer ?? string.Empty).Trim(),
                PharmaCompany = (pharma.PharmaCompany ?? string.Empty).Trim(),
                PharmaForm = (pharma.PharmaForm ?? string.Empty).Trim(),
                PharmaCategory = (pharma.PharmaCategory ?? string.Empty).Trim(),
                StorageConditions = (pharma.StorageConditions ?? string.Empty).Trim(),
                Notes = (pharma.Notes ?? string.Empty).Trim(),
                PrescriptionRequired = pharma.PrescriptionRequired,
                ControlledDrug = pharma.ControlledDrug,
                ColdStorage = pharma.ColdStorage,
                DefaultExpiryAlertDays = pharma.DefaultExpiryAlertDays <= 0 ? 30 : pharma.DefaultExpiryAlertDays
            };
            RalveDor.AppForms.Items.ItemPharmacyProfileService.Save(Db, toSave);
        }

        private void SaveMeasure(ItemEditorAggregate aggregate, ItemEditorAggregate original)
        {
            // A null measure spec skips this step and leaves any stored spec as it is.
            ItemMeasureSpecDto m = aggregate.Measure;
            if (m == null)
            {
                return;
            }

            // Without the measure schema, a disabled spec is ignored but an enabled one aborts the
            // save.
            if (!MeasureModuleGate.HasSchema())
            {
                if (m.Enabled)
                    throw new InvalidOperationException(
                        UiStrings.MeasurementColumnsNotFoundInDatabaseApplyMeasurementSchemaMigrationBefore());
                return;
            }

            // Disabling the measure removes the stored spec for the item.
            if (!m.Enabled)
            {
                MeasureItemService.DeleteSpec(Db, _item.ItemID);
                return;
            }

            // A sale-round unit of 0 or less is stored as null; MapTempUnitId has already replaced
            // a new unit's editor id here.
            int? saleRound = m.SaleRoundItemUnitId.HasValue && m.SaleRoundItemUnitId.Value > 0
                ? m.SaleRoundItemUnitId
                : (int?)null;

            MeasureItemService.SaveSpec(Db, new MeasureSpec
            {
                ItemID = _item.ItemID,
                Kind = m.Kind == 2 ? MeasureKind.Sheet : MeasureKind.Linear,
                LengthCm = m.LengthCm,
                WidthCm = m.Kind == 2 ? m.WidthCm : null,
                ThicknessMm = m.ThicknessMm,
                MeasurePerPiece = m.MeasurePerPiece,
                MeasureOverridden = m.MeasureOverridden,
                SaleRoundItemUnitID = saleRound
            });

            // Only on update, and only when the set of pack units differs from the stored
            // aggregate and the confirmation columns exist, the spec just saved is reloaded and
            // its pack factors are marked confirmed if the calculator reports a legacy pack era.
            if (original != null && IsMeasureLengthPackFlagChanged(aggregate, original)
                && MelroliaSchemaContract.HasPackFactorConfirmationColumns(Db))
            {
                MeasureItemInfo saved = MeasureItemService.Load(Db, _item.ItemID);
                if (MeasureCalculator.IsLegacyPackEra(saved))
                {
                    MeasureItemService.MarkPackFactorsConfirmed(
                        Db, saved,
                        UiStrings.ConfirmedByOperatorDuringMeasureSaveUnambiguousGfComposite());
                }
            }
        }

        // True when the set of pack units (id and factor) differs between the two states.
        private static bool IsMeasureLengthPackFlagChanged(
            ItemEditorAggregate saved,
            ItemEditorAggregate original)
        {
            HashSet<string> before = LengthPackUnitKeys(original);
            HashSet<string> after = LengthPackUnitKeys(saved);
            return !before.SetEquals(after);
        }

        /// <summary>
        /// Keys each live, non-empty unit whose factor is positive and not 1 by its id, a separator
        /// and the factor formatted in invariant culture. For example, unit 10 with factor 1 and
        /// unit 11 with factor 12 give one key for 11; changing 12 to 6 changes that key, so the
        /// sets differ.
        /// </summary>
        private static HashSet<string> LengthPackUnitKeys(ItemEditorAggregate agg)
        {
            return new HashSet<string>(
                (agg.Units ?? new List<ItemUnitDto>())
                    .Where(u => u != null
                                && u.RowState != ItemEditRowState.Deleted
                                && !u.IsCompletelyEmpty
                                && u.UnitFactor > 0m
                                && u.UnitFactor != 1m)
                    .Select(u => u.ItemUnitId.ToString(CultureInfo.InvariantCulture)
                                 + UiStrings.ColonSuffix()
                                 + u.UnitFactor.ToString(
                                     UiStrings.DecimalKeyFormat(), CultureInfo.InvariantCulture)),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Runs after the transaction, using the committed item id. When both are present, a delete
        /// request wins over a new source file.
        /// </summary>
        private void SavePostCommitItemExtras(ItemEditorAggregate aggregate, ItemEditorSaveResult result)
        {
            PendingItemMediaDto media = aggregate.Media;
            if (media == null || !media.HasPendingChange) return;

            try
            {
                if (media.DeleteRequested)
                {
                    MelroliaItemImageService.DeleteItemImage(result.ItemId);
                }
                else if (!string.IsNullOrWhiteSpace(media.SourceFilePath))
                {
                    MelroliaItemImageService.SaveItemImage(result.ItemId, media.SourceFilePath);
                }
            }
            catch (Exception ex)
            {
                // Any image error is logged and reported only through MediaFailed and
                // MediaMessage, so the item save still counts as successful.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    UiStrings.PostCommitItemMediaSave(),
                    null,
                    UiStrings.InventoryItemEditor(),
                    UiStrings.SaveTradeImage(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                result.MediaFailed = true;
                result.MediaMessage = UiStrings.ItemImageCouldNotBeSavedButItemDataWasCommitted();
            }
        }

        /// <summary>
        /// Returns 0 for a null or DBNull cell, which the callers treat as "no id".
        /// </summary>
        private static int ReadId(DataRow row, string columnName)
        {
            if (row[columnName] == DBNull.Value || row[columnName] == null)
            {
                return 0;
            }

            return Convert.ToInt32(row[columnName]);
        }

        /// <summary>
        /// Returns an empty string for a null or DBNull cell, so the barcode checks can use
        /// IsNullOrWhiteSpace.
        /// </summary>
        private static string ReadString(DataRow row, string columnName)
        {
            if (row[columnName] == DBNull.Value || row[columnName] == null)
            {
                return string.Empty;
            }

            return Convert.ToString(row[columnName]) ?? string.Empty;
        }

        /// <summary>
        /// Returns 0 when the column is absent or its cell is null or DBNull.
        /// </summary>
        private static decimal TryReadDecimal(DataRow row, string columnName)
        {
            if (row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value && row[columnName] != null)
            {
                return Convert.ToDecimal(row[columnName]);
            }

            return 0m;
        }
    }
}
