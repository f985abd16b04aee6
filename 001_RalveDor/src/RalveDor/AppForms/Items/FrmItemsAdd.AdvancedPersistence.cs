/*
 * Loads, edits, checks and saves an item's advanced settings: account settings, compositions (a
 * parent unit with ordered child-unit lines), and per-unit scale settings. Each set lives in an
 * in-memory DataTable keyed by item unit id, filled from the database and then written back by
 * deleting the item's stored rows and inserting the live ones again. Before saving, rows whose
 * unit is no longer live in xItem.Dt_Units are pruned, and scale rows can be remapped from one
 * unit id to another. The scale controls are filled from a row while _advancedUiBinding is set,
 * which makes CaptureScaleSettingsFromUi do nothing, and read back into the row for the unit in
 * _currentScaleItemUnitIdBound.
 */
using RalveDor.Admin;
using RalveDor.Classes;
using RalveDor.Controls;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTab;
namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>
        /// Deletes composition headers and lines whose ItemUnitId is not a positive id of a live
        /// row in xItem.Dt_Units. When xItem or Dt_Units is null the id list is empty, so every
        /// live composition row is deleted.
        /// </summary>
        private void DeleteUnlinkedCompositions()
        {
            int[] unitIds = xItem?.Dt_Units == null
                ? new int[0]
                : xItem.Dt_Units.Rows.Cast<DataRow>()
                    .Where(r => IsLiveRow(r))
                    .Select(r => ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0))
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();

            // The loop runs over a ToList copy because deleting a row that was added and never
            // accepted removes it from the Rows collection, which would break a direct
            // enumeration.
            foreach (DataRow row in _advancedConfigData.Compositions.Rows.Cast<DataRow>().ToList())
            {
                if (!IsLiveRow(row))
                    continue;

                if (!unitIds.Contains(ToIntOrDefault(row[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0)))
                {
                    row.Delete();
                }
            }

            // Lines are pruned by their own ItemUnitId, so a line is removed together with its
            // header when both refer to the same dropped unit.
            foreach (DataRow row in _advancedConfigData.CompositionLines.Rows.Cast<DataRow>().ToList())
            {
                if (!IsLiveRow(row))
                    continue;

                if (!unitIds.Contains(ToIntOrDefault(row[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0)))
                {
                    row.Delete();
                }
            }
        }

        /// <summary>
        /// Refills settingsTable with the stored account settings for itemId. When nothing is
        /// stored, one default row is added: all unit and account ids 0, empty notes, and both
        /// flags false.
        /// </summary>
        void LoadAccountSettings(int itemId, DataTable settingsTable)
        {
            settingsTable.Clear();

            xItem.xClsDb.GetData(
                clsQryFrmItemsAdd.LoadAdvancedAccountSettingsForUnit(),
                new[] { new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, itemId) },
                settingsTable);

            if (settingsTable.Rows.Count == 0)
            {
                DataRow defaults = settingsTable.NewRow();
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Item_ID] = itemId;
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Entry_Item_Unit_ID] = 0;
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Source_Item_Unit_ID] = 0;
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Expense_Account_ID] = 0;
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Notes] = string.Empty;
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Is_Active] = false;
                defaults[clsFld.FrmItemsAddAdvancedConfigFields.Create_Stock_Adjustment_On_Save] = false;
                settingsTable.Rows.Add(defaults);
            }

            // Accepting changes marks the loaded or default row as unchanged, so an untouched form
            // starts with no pending edits in this table.
            settingsTable.AcceptChanges();
        }

        /// <summary>
        /// Refills the composition line and header tables for itemId with two separate queries that
        /// both take the same item id parameter.
        /// </summary>
        void LoadCompositionData(
            int itemId,
            DataTable linesTable,
            DataTable compositionsTable)
        {
            linesTable.Clear();
            compositionsTable.Clear();

            xItem.xClsDb.GetData(
                clsQryFrmItemsAdd.LoadAdvancedCompositionLinesForUnit(),
                new[] { new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, itemId) },
                linesTable);

            xItem.xClsDb.GetData(
                clsQryFrmItemsAdd.LoadAdvancedCompositionsForUnit(),
                new[] { new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, itemId) },
                compositionsTable);

            // Both tables are accepted after loading so later row states reflect only the user's
            // edits.
            compositionsTable.AcceptChanges();
            linesTable.AcceptChanges();
        }
        /// <summary>
        /// Runs SaveAccountSettingsToDb through the database helper's InTransaction method, passing
        /// it as a delegate.
        /// </summary>
        void SaveInTransaction()
        {
            xItem.xClsDb.InTransaction(SaveAccountSettingsToDb);
        }

        /// <summary>
        /// Rewrites the item's account settings. The stored row is deleted first, then at most one
        /// row is inserted from the first live row of AccountSettings. If there is no live row, the
        /// item ends up with no stored settings.
        /// </summary>
        void ReplaceStoredAccountSettings()
        {
            xItem.xClsDb.RunSql(
                clsQryFrmItemsAdd.DeleteAdvancedAccountSettingsForItem(),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, xItem.ItemID));

            DataRow accountRow = _advancedConfigData.AccountSettings.Rows.Cast<DataRow>()
                .FirstOrDefault(r => IsLiveRow(r));

            if (accountRow == null)
                return;

            // ResolveUnitExclusivity runs before the ids are read, so the values checked and saved
            // below are the ones left after it.
            ResolveUnitExclusivity(accountRow);

            int entryId = ToIntOrDefault(accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Entry_Item_Unit_ID], 0);
            int sourceId = ToIntOrDefault(accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Source_Item_Unit_ID], 0);
            int expenseAccountId = ToIntOrDefault(accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Expense_Account_ID], 0);
            string notes = ToStringOrEmpty(accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Notes]).Trim();
            bool isActive = accountRow.Table.Columns.Contains(clsFld.FrmItemsAddAdvancedConfigFields.Is_Active) &&
                accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Is_Active] != DBNull.Value &&
                Convert.ToBoolean(accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Is_Active]);
            // A stock adjustment is flagged only when a source unit is set and no entry unit is
            // set. Example: entry 0 and source 7 gives true; entry 5 and source 0 gives false.
            bool createStockAdjustmentNow = sourceId > 0 && !(entryId > 0);

            // The computed flag is written back into the row so the in-memory table matches what
            // gets saved. The column check lets tables without that column pass.
            if (accountRow.Table.Columns.Contains(clsFld.FrmItemsAddAdvancedConfigFields.Create_Stock_Adjustment_On_Save))
            {
                accountRow[clsFld.FrmItemsAddAdvancedConfigFields.Create_Stock_Adjustment_On_Save] = createStockAdjustmentNow;
            }

            // A row with both an entry unit and a source unit is rejected with message 3013. By
            // this point the delete above has already been issued.
            if (entryId > 0 && sourceId > 0)
            {
                throw new Exception(clsMsg_Frmadditem.value["3013"]);
            }

            // A row with nothing set is not inserted, so after the earlier delete the item has no
            // settings row at all.
            if (entryId <= 0 && sourceId <= 0 && expenseAccountId <= 0 && string.IsNullOrWhiteSpace(notes) && !isActive && !createStockAdjustmentNow)
            {
                return;
            }

            // Ids of zero or less and blank notes are sent as NULL rather than 0 or an empty
            // string. Notes are trimmed.
            xItem.xClsDb.RunSql(
                clsQryFrmItemsAdd.CreateAdvancedAccountSettings(),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, xItem.ItemID),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Entry_Item_Unit_ID, entryId <= 0 ? (object)DBNull.Value : entryId),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Source_Item_Unit_ID, sourceId <= 0 ? (object)DBNull.Value : sourceId),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Expense_Account_ID, expenseAccountId <= 0 ? (object)DBNull.Value : expenseAccountId),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Notes, string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Is_Active, isActive),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Create_Stock_Adjustment_On_Save, createStockAdjustmentNow));
        }

        /// <summary>
        /// Rewrites every composition of the item. Lines are deleted before headers, then each live
        /// header whose unit is live in Dt_Units is inserted with its lines. Headers are taken in
        /// order of composition type and then unit id.
        /// </summary>
        void SaveCompositions()
        {
            xItem.xClsDb.RunSql(
                clsQryFrmItemsAdd.DeleteAdvancedCompositionLinesForItem(),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, xItem.ItemID));

            xItem.xClsDb.RunSql(
                clsQryFrmItemsAdd.DeleteAdvancedCompositionsForItem(),
                new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ItemID, xItem.ItemID));

            // This reads the ItemUnitId column of Dt_Units. Only positive, distinct ids count as
            // valid parents.
            List<int> validParentIds = xItem.Dt_Units.Rows.Cast<DataRow>()
                .Where(r => IsLiveRow(r))
                .Select(r => ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0))
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            foreach (DataRow compositionRow in _advancedConfigData.Compositions.Rows.Cast<DataRow>()
                .Where(r => IsLiveRow(r) && validParentIds.Contains(ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0)))
                .OrderBy(r => ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.CompositionType], 0))
                .ThenBy(r => ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0)))
            {
                int parentId = ToIntOrDefault(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0);
                int type = ToIntOrDefault(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.CompositionType], 0);

                // A header's lines are the live lines with the same parent unit and composition
                // type, ordered by their SortOrder value.
                var lines = _advancedConfigData.CompositionLines.Rows.Cast<DataRow>()
                    .Where(r => IsLiveRow(r) &&
                        ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.ItemUnitId], 0) == parentId &&
                        ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.CompositionType], 0) == type)
                    .OrderBy(r => ToIntOrDefault(r[clsFld.FrmItemsAddAdvancedConfigFields.SortOrder], 0))
                    .ToList();

                // A header with no lines is not saved, so an empty composition disappears from the
                // database after saving.
                if (lines.Count == 0)
                    continue;

                // The cycle check runs before anything is inserted for this header. If it throws,
                // this header and all later ones are not saved.
                ItemCompositionCycleGuard.EnsureNoCycle(
                    xItem.xClsDb,
                    parentId,
                    lines.Select(line => ToIntOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.ChildItemUnitId], 0)),
                    BuildChildItemMap(parentId));
                // ExecuteScalar returns the new composition id, which every inserted line below
                // refers to.
                int compositionId = Convert.ToInt32(xItem.xClsDb.ExecuteScalar(
                    clsQryFrmItemsAdd.CreateAdvancedComposition(),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Parent_Item_Unit_ID, parentId),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Composition_Type, type),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Name,
                        string.IsNullOrWhiteSpace(ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Name]))
                            ? (type == 1 ? clsMsg_Frmadditem.value["3073"] : clsMsg_Frmadditem.value["3074"])
                            : ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Name])),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.ArabicName,
                        string.IsNullOrWhiteSpace(ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.ArabicName]))
                            ? ResolveAdvancedCompositionDisplayName(parentId, type, ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Name]))
                            : ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.ArabicName]).Trim()),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.EnglishName,
                        string.IsNullOrWhiteSpace(ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.EnglishName]))
                            ? BuildAdvancedCompositionDisplayName(parentId, type)
                            : ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.EnglishName]).Trim()),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.AlternateName,
                        string.IsNullOrWhiteSpace(ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.AlternateName]))
                            ? ResolveAdvancedCompositionCategoryName(parentId, type)
                            : ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.AlternateName]).Trim()),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Quantity,
                        ParseDecimalOrDefault(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Quantity], 1M) <= 0 ? 1M : ParseDecimalOrDefault(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Quantity], 1M)),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Is_Active,
                        compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Is_Active] == DBNull.Value ||
                        Convert.ToBoolean(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Is_Active])),
                    new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Notes,
                        string.IsNullOrWhiteSpace(ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Notes]))
                            ? (object)DBNull.Value
                            : ToStringOrEmpty(compositionRow[clsFld.FrmItemsAddAdvancedConfigFields.Notes]).Trim())));

                // Running position of the line, counted from 1, used when a line has no positive
                // SortOrder.
                int sort = 1;

                foreach (DataRow line in lines)
                {
                    xItem.xClsDb.RunSql(
                        clsQryFrmItemsAdd.CreateAdvancedCompositionLine(),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Composition_ID, compositionId),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Child_Item_Unit_ID, ToIntOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.ChildItemUnitId], 0)),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Line_Value, ParseDecimalOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.LineValue], 0M)),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.NonSpecified_Value, ParseDecimalOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.NonSpecifiedValue], 0M)),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.SortOrder, ToIntOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.SortOrder], 0) > 0 ? ToIntOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.SortOrder], 0) : sort),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Cost_Relation_ID,
                            line.Table.Columns.Contains(clsFld.FrmItemsAddAdvancedConfigFields.CostRelationId)
                                ? ToIntOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.CostRelationId], 0)
                                : 0),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Converted_Cost,
                            line.Table.Columns.Contains(clsFld.FrmItemsAddAdvancedConfigFields.ConvertedCost)
                                ? ParseDecimalOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.ConvertedCost], 0M)
                                : 0M),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Converted_Price,
                            line.Table.Columns.Contains(clsFld.FrmItemsAddAdvancedConfigFields.ConvertedPrice)
                                ? ParseDecimalOrDefault(line[clsFld.FrmItemsAddAdvancedConfigFields.ConvertedPrice], 0M)
                                : 0M),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Is_Backwashed,
                            line.Table.Columns.Contains(clsFld.FrmItemsAddAdvancedConfigFields.IsBackwashed) &&
                            line[clsFld.FrmItemsAddAdvancedConfigFields.IsBackwashed] != DBNull.Value &&
                            Convert.ToBoolean(line[clsFld.FrmItemsAddAdvancedConfigFields.IsBackwashed])),
                        new MySqlParameter(clsFld.FrmItemsAddAdvancedConfigFields.Notes,
                            string.IsNullOrWhiteSpace(ToStringOrEmpty(line[clsFld.FrmItemsAddAdvancedConfigFields.Notes]))
                                ? (object)DBNull.Value
                                : ToStringOrEmpty(line[clsFld.FrmItemsAddAdvancedConfigFields.Notes]).Trim()));

                    sort++;
                }
            }
        }
        /// <summary>
        /// Returns the scale settings row for a unit, creating and adding one if needed, or null
        /// when itemUnitId is 0. An existing row is returned after its flag columns are made into
        /// real booleans.
        /// </summary>
        DataRow GetOrCreateScaleSettings(int itemUnitId, DataRow unitRow)
        {
            // EnsureScaleSettings is called before _itemScaleSettings is read, so the lookup below
            // has a table to search.
            EnsureScaleSettings();

            if (itemUnitId == 0)
                return null;

            DataRow existing = _itemScaleSettings.Rows.Cast<DataRow>()
                .FirstOrDefault(r => IsLiveRow(r) && ToIntOrDefault(r[clsFld.FrmItemsAddManageScaleFields.ItemUnitId], 0) == itemUnitId);

            if (existing != null)
            {
                NormalizeScaleBooleans(existing);
                return existing;
            }

            // A new row defaults to the default scale profile, an empty PLU and label name, manual
            // sale allowed, merging prevented, price source 0, and not a sale unit on the scale.
            // These are the same values BindScaleSettings shows when there is no row.
            DataRow row = _itemScaleSettings.NewRow();
            row[clsFld.FrmItemsAddManageScaleFields.ItemUnitId] = itemUnitId;
            row[clsFld.FrmItemsAddManageScaleFields.ScaleProfileId] = GetDefaultScaleProfileId();
            row[clsFld.FrmItemsAddManageScaleFields.ScalePlu] = string.Empty;
            row[clsFld.FrmItemsAddManageScaleFields.ScaleLabelName] = string.Empty;
            row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel] = false;
            row[clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale] = true;
            row[clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale] = true;
            row[clsFld.FrmItemsAddManageScaleFields.ScalePriceSourceType] = 0;
            row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale] = false;
            row[clsFld.FrmItemsAddManageScaleFields.Notes] = string.Empty;

            // The row is added to the table here, so simply selecting a unit creates a row that
            // SaveScaleSettings will pass on.
            _itemScaleSettings.Rows.Add(row);
            NormalizeScaleBooleans(row);
            return row;
        }

        /// <summary>
        /// Picks the first profile flagged IsDefault, falls back to the first profile in the
        /// lookup, and returns 0 when the lookup is null or empty. Example: three profiles with
        /// only the second flagged gives the second's id.
        /// </summary>
        int GetDefaultScaleProfileId()
        {
            if (_scaleProfilesLookup == null || _scaleProfilesLookup.Rows.Count == 0)
                return 0;

            DataRow profile = _scaleProfilesLookup.Rows.Cast<DataRow>()
                .FirstOrDefault(r => r[clsFld.FrmItemsAddManageScaleFields.IsDefault] != DBNull.Value &&
                    Convert.ToBoolean(r[clsFld.FrmItemsAddManageScaleFields.IsDefault]))
                ?? _scaleProfilesLookup.Rows[0];

            return ToIntOrDefault(profile[clsFld.FrmItemsAddManageScaleFields.ScaleProfileId], 0);
        }
        /// <summary>
        /// Copies a scale settings row, or the defaults when row is null, into the scale controls.
        /// Any control that is null is skipped.
        /// </summary>
        void BindScaleSettings(DataRow row, string contextLabel)
        {
            // While this flag is set, CaptureScaleSettingsFromUi returns at once, so changing
            // control values here does not write half-loaded values back into a row. The finally
            // block clears it even if an exception occurs.
            _advancedUiBinding = true;

            try
            {
                if (_lblScaleUnitHint != null)
                {
                    _lblScaleUnitHint.Text = contextLabel ?? string.Empty;
                }

                if (row == null)
                {
                    if (_lkpScaleProfile != null) _lkpScaleProfile.EditValue = null;
                    if (_txtScalePlu != null) _txtScalePlu.EditValue = string.Empty;
                    if (_txtScaleLabelName != null) _txtScaleLabelName.EditValue = string.Empty;
                    if (_chkScaleActive != null) _chkScaleActive.Checked = false;
                    if (_chkScaleAcceptLabel != null) _chkScaleAcceptLabel.Checked = false;
                    if (_chkScaleAllowManualSale != null) _chkScaleAllowManualSale.Checked = true;
                    if (_chkScalePreventMerge != null) _chkScalePreventMerge.Checked = true;
                    if (_lkpScalePriceSource != null) _lkpScalePriceSource.EditValue = 0;
                    if (_memScaleNotes != null) _memScaleNotes.EditValue = string.Empty;
                    return;
                }

                // A profile id of 0 is shown as an empty selection rather than a lookup value of
                // 0.
                if (_lkpScaleProfile != null)
                    _lkpScaleProfile.EditValue = ToIntOrDefault(row[clsFld.FrmItemsAddManageScaleFields.ScaleProfileId], 0) == 0
                        ? (object)null
                        : ToIntOrDefault(row[clsFld.FrmItemsAddManageScaleFields.ScaleProfileId], 0);

                if (_txtScalePlu != null)
                    _txtScalePlu.EditValue = ToStringOrEmpty(row[clsFld.FrmItemsAddManageScaleFields.ScalePlu]);

                if (_txtScaleLabelName != null)
                    _txtScaleLabelName.EditValue = ToStringOrEmpty(row[clsFld.FrmItemsAddManageScaleFields.ScaleLabelName]);

                // The "active" checkbox shows the IsSaleUnitOnScale column.
                if (_chkScaleActive != null)
                    _chkScaleActive.Checked = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale]);

                if (_chkScaleAcceptLabel != null)
                    _chkScaleAcceptLabel.Checked = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel]);

                // When the table lacks these columns, both checkboxes show checked, which matches
                // the defaults for a new row.
                if (_chkScaleAllowManualSale != null)
                    _chkScaleAllowManualSale.Checked = !row.Table.Columns.Contains(clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale) || IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale]);

                if (_chkScalePreventMerge != null)
                    _chkScalePreventMerge.Checked = !row.Table.Columns.Contains(clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale) || IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale]);

                if (_lkpScalePriceSource != null)
                    _lkpScalePriceSource.EditValue = ToIntOrDefault(row[clsFld.FrmItemsAddManageScaleFields.ScalePriceSourceType], 0);

                if (_memScaleNotes != null)
                    _memScaleNotes.EditValue = ToStringOrEmpty(row[clsFld.FrmItemsAddManageScaleFields.Notes]);
            }
            finally
            {
                _advancedUiBinding = false;
            }
        }
        /// <summary>
        /// Turns every scale editor that exists on or off together. Editors that are null are
        /// skipped.
        /// </summary>
        void SetScaleControlsEnabled(bool enabled)
        {
            if (_lkpScaleProfile != null) _lkpScaleProfile.Enabled = enabled;
            if (_txtScalePlu != null) _txtScalePlu.Enabled = enabled;
            if (_txtScaleLabelName != null) _txtScaleLabelName.Enabled = enabled;
            if (_chkScaleActive != null) _chkScaleActive.Enabled = enabled;
            if (_chkScaleAcceptLabel != null) _chkScaleAcceptLabel.Enabled = enabled;
            if (_chkScaleAllowManualSale != null) _chkScaleAllowManualSale.Enabled = enabled;
            if (_chkScalePreventMerge != null) _chkScalePreventMerge.Enabled = enabled;
            if (_lkpScalePriceSource != null) _lkpScalePriceSource.Enabled = enabled;
            if (_memScaleNotes != null) _memScaleNotes.Enabled = enabled;
        }
        /// <summary>
        /// Writes the scale controls back into the row of the unit in _currentScaleItemUnitIdBound,
        /// creating the row if needed. It does nothing while binding, before the profile lookup
        /// exists, or when no unit is bound.
        /// </summary>
        void CaptureScaleSettingsFromUi()
        {
            if (_advancedUiBinding || _lkpScaleProfile == null)
                return;

            EnsureScaleSettings();

            int itemUnitId = _currentScaleItemUnitIdBound;
            if (itemUnitId == 0)
                return;

            DataRow row = GetOrCreateScaleSettings(itemUnitId, SelectUnitRow(false));
            if (row == null)
                return;

            // An empty profile selection is stored as 0, which is the same value BindScaleSettings
            // shows as empty.
            row[clsFld.FrmItemsAddManageScaleFields.ScaleProfileId] = _lkpScaleProfile.EditValue == null ? 0 : ToIntOrDefault(_lkpScaleProfile.EditValue, 0);
            row[clsFld.FrmItemsAddManageScaleFields.ScalePlu] = (_txtScalePlu?.Text ?? string.Empty).Trim();
            row[clsFld.FrmItemsAddManageScaleFields.ScaleLabelName] = (_txtScaleLabelName?.Text ?? string.Empty).Trim();
            row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel] = _chkScaleAcceptLabel?.Checked ?? false;
            // A missing manual-sale or prevent-merge checkbox saves true. Other missing controls
            // save false or an empty trimmed string.
            row[clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale] = _chkScaleAllowManualSale == null || _chkScaleAllowManualSale.Checked;
            row[clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale] = _chkScalePreventMerge == null || _chkScalePreventMerge.Checked;
            row[clsFld.FrmItemsAddManageScaleFields.ScalePriceSourceType] = _lkpScalePriceSource?.EditValue == null ? 0 : ToIntOrDefault(_lkpScalePriceSource.EditValue, 0);
            row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale] = _chkScaleActive?.Checked ?? false;
            row[clsFld.FrmItemsAddManageScaleFields.Notes] = (_memScaleNotes?.Text ?? string.Empty).Trim();
        }
        /// <summary>
        /// Returns false and shows the scale page on the first problem it finds. It checks each
        /// live row with ValidateScaleRow, then requires a PLU for active or label rows, then
        /// rejects duplicate PLUs.
        /// </summary>
        bool ValidateScaleSettings()
        {
            // The current control values are captured first, so the unit being edited is checked
            // with its latest values.
            CaptureScaleSettingsFromUi();
            EnsureScaleSettings();

            foreach (DataRow row in _itemScaleSettings.Rows)
            {
                if (!IsLiveRow(row))
                    continue;

                if (!ValidateScaleRow(row, true))
                    return false;

                bool active = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale]);
                bool acceptsLabel = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel]);
                string plu = ToStringOrEmpty(row[clsFld.FrmItemsAddManageScaleFields.ScalePlu]).Trim();

                // A PLU is required only when the unit is a sale unit on the scale or accepts
                // scale labels. Rows with both flags off may leave it blank.
                if ((active || acceptsLabel) && string.IsNullOrWhiteSpace(plu))
                {
                    _mainTabs.SelectedTabPage = _pageScale;
                    xClsMain.ShowValidationAlert(clsMsg_Frmadditem.value["3079"]);
                    return false;
                }
            }

            // Only rows that are active or accept labels and have a PLU are compared, and the
            // comparison ignores case. Example: "ab12" and "AB12" on two active units form a
            // duplicate group.
            var duplicateGroup = _itemScaleSettings.Rows.Cast<DataRow>()
                .Where(r => IsLiveRow(r))
                .Select(row => new
                {
                    Row = row,
                    Plu = ToStringOrEmpty(row[clsFld.FrmItemsAddManageScaleFields.ScalePlu]).Trim(),
                    Include = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale]) ||
                              IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel])
                })
                .Where(x => x.Include && !string.IsNullOrWhiteSpace(x.Plu))
                .GroupBy(x => x.Plu, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);

            if (duplicateGroup != null)
            {
                _mainTabs.SelectedTabPage = _pageScale;
                // The duplicate PLU, as the group key, is added to the end of message 3080. Only
                // the first duplicate group is reported.
                xClsMain.ShowValidationAlert(clsMsg_Frmadditem.value["3080"] + duplicateGroup.Key);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Deletes live scale rows whose ItemUnitId is not among the positive Unit_ID values of
        /// live Dt_Units rows. A null Dt_Units clears every live row.
        /// </summary>
        void DeleteUnlinkedScaleSettings()
        {
            EnsureScaleSettings();

            int[] unitIds = xItem?.Dt_Units == null
                ? new int[0]
                : xItem.Dt_Units.Rows.Cast<DataRow>()
                    .Where(r => IsLiveRow(r))
                    .Select(r => ToIntOrDefault(r[clsFld.Shared.Unit_ID], 0))
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();

            // The loop runs over a ToList copy because deleting an added row removes it from the
            // table during the loop.
            foreach (DataRow row in _itemScaleSettings.Rows.Cast<DataRow>().ToList())
            {
                if (!IsLiveRow(row))
                    continue;

                if (!unitIds.Contains(ToIntOrDefault(row[clsFld.FrmItemsAddManageScaleFields.ItemUnitId], 0)))
                {
                    row.Delete();
                }
            }
        }
        /// <summary>
        /// Moves scale rows, and the currently bound unit, from oldItemUnitId to newItemUnitId. It
        /// does nothing when old is 0, new is not positive, the two are equal, or no table exists.
        /// </summary>
        void ReplaceScaleUnitId(int oldItemUnitId, int newItemUnitId)
        {
            if (oldItemUnitId == 0 || newItemUnitId <= 0 || oldItemUnitId == newItemUnitId || _itemScaleSettings == null)
                return;

            foreach (DataRow row in _itemScaleSettings.Rows)
            {
                if (!IsLiveRow(row))
                    continue;

                if (ToIntOrDefault(row[clsFld.FrmItemsAddManageScaleFields.ItemUnitId], 0) == oldItemUnitId)
                    row[clsFld.FrmItemsAddManageScaleFields.ItemUnitId] = newItemUnitId;
            }

            // The bound id is updated too, so a later capture writes into the moved row instead of
            // creating a new one under the old id.
            if (_currentScaleItemUnitIdBound == oldItemUnitId)
                _currentScaleItemUnitIdBound = newItemUnitId;
        }
        /// <summary>
        /// Captures the pending control edits and turns flag values into real booleans before
        /// passing the whole table, with the item id, to the scale label support object.
        /// </summary>
        void SaveScaleSettings()
        {
            CaptureScaleSettingsFromUi();
            NormalizeScaleSettings();
            _scaleLabelSupport.SaveItemScaleSettingsForItem(xItem.ItemID, _itemScaleSettings);
        }
        /// <summary>
        /// Applies NormalizeScaleBooleans to every live scale row. A null table is left alone.
        /// </summary>
        void NormalizeScaleSettings()
        {
            if (_itemScaleSettings == null)
                return;

            foreach (DataRow row in _itemScaleSettings.Rows)
            {
                if (row == null || !IsLiveRow(row))
                    continue;

                NormalizeScaleBooleans(row);
            }
        }
        /// <summary>
        /// Replaces each of the four scale flag columns that exist with the result of IsTruthy, so
        /// a null or other stored form becomes a plain true or false. Missing columns and rows that
        /// IsLiveRow rejects are skipped.
        /// </summary>
        void NormalizeScaleBooleans(DataRow row)
        {
            if (row == null || !IsLiveRow(row))
                return;

            if (row.Table.Columns.Contains(clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel))
            {
                row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel] = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.AcceptsScaleLabel]);
            }

            if (row.Table.Columns.Contains(clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale))
            {
                row[clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale] = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.AllowManualSaleOnScale]);
            }

            if (row.Table.Columns.Contains(clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale))
            {
                row[clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale] = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.PreventMergeOnScale]);
            }

            if (row.Table.Columns.Contains(clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale))
            {
                row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale] = IsTruthy(row[clsFld.FrmItemsAddManageScaleFields.IsSaleUnitOnScale]);
            }
        }
    }
}
