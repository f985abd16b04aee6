/*
 * Reads scale-label barcodes, which carry a PLU and a weight, total or unit price, and turns them
 * into a priced sale line; it also loads and saves the scale profiles and per-item scale settings
 * that drive that reading. TryResolve keeps only the digits of the scan and tries each active
 * profile through TryParse, or a built-in 13-digit profile when none are active. It then looks up
 * the extracted PLU in ResolveFromParsedBarcode and fills quantity, unit price and total in
 * ResolvePrice. Most public members first run EnsureSchema, whose outcome is cached in a static
 * flag shared by all instances and guarded by a static lock. Saves run either inside a transaction
 * the caller passes or through DatabaseAccess.InTransaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using ItemEditor;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Sealed service with no public state beyond its database handle; the schema check it caches
    /// is static, so one successful check covers every instance until the registered reset clears
    /// it.
    /// </summary>
    public sealed class ScaleLabelSupportService
    {
        /// <summary>
        /// Handle used for every query that is not bound to a caller-supplied MySqlTransaction; set
        /// once in the constructor and never replaced.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Shared lock for EnsureSchema and ResetSchemaReady, so a full validation and a reset
        /// never interleave across instances.
        /// </summary>
        private static readonly object _schemaLock = new object();
        /// <summary>
        /// True once the scale tables have been validated; read without the lock as a fast path,
        /// then read again under the lock before validating.
        /// </summary>
        private static bool _schemaReady;

        /// <summary>
        /// Registers ResetSchemaReady with the database context under "RalveDor". The context can
        /// then clear the cached flag, and the next EnsureSchema call validates the schema again.
        /// </summary>
        static ScaleLabelSupportService()
        {
            MelroliaDatabaseContext.Register("RalveDor", ResetSchemaReady);
        }

        /// <summary>
        /// A null argument makes the service create its own DatabaseAccess, so callers that already
        /// hold one can share it.
        /// </summary>
        public ScaleLabelSupportService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// Clearing the flag under the lock makes the next EnsureSchema call run the full column
        /// and index validation again.
        /// </summary>
        private static void ResetSchemaReady()
        {
            lock (_schemaLock)
            {
                _schemaReady = false;
            }
        }

        /// <summary>
        /// Returns a result object instead of throwing: every failure path, including exceptions,
        /// yields Success = false with a FailureReason and the StoreID echoed back. On a match the
        /// result carries item, prices and the quantity, unit price and total set by ResolvePrice.
        /// The priceTier is only a fallback, because an item's PriceSource of 1 to 4 overrides it.
        /// </summary>
        public ScaleLabelSaleMatchResult TryResolve(string rawBarcode, int storeId, int priceTier)
        {
            try
            {
                // Runs inside the try block, so a missing table or column ends up in the catch
                // below as a logged error and a user-facing message rather than an exception.
                EnsureSchema();

                // Non-digit characters are dropped, so a scan such as " 20-12345 01250 9" becomes
                // "2012345012509" before any profile sees it.
                string normalized = NormalizeBarcode(rawBarcode);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    // The original input is echoed here, not the normalized text, because the
                    // normalized text is empty.
                    return new ScaleLabelSaleMatchResult
                    {
                        Success = false,
                        FailureReason = "الباركود غير صالح للتمييز.",
                        RawBarcode = rawBarcode ?? string.Empty,
                        StoreID = storeId
                    };
                }

                // Profiles come in the order returned by the active-profiles query, and the first
                // profile that both parses and resolves wins, so that order decides which profile
                // is used when several fit the same barcode.
                List<ScaleProfile> profiles = LoadActiveProfiles();
                if (profiles.Count == 0)
                {
                    // The built-in profile exists only in memory with ScaleProfileID 0, so the PLU
                    // lookup for it is run with profile ID 0.
                    profiles.Add(CreateDefaultEanProfile());
                }

                foreach (ScaleProfile profile in profiles)
                {
                    // A profile whose length, prefix, check digit or PLU slice does not fit the
                    // scan is skipped without touching the database.
                    ScaleReadResult parsed = TryParse(profile, normalized);
                    if (!parsed.Success)
                    {
                        continue;
                    }

                    // A null result means the PLU read by this profile has no matching product
                    // row, so the next profile gets a chance with the same barcode.
                    ScaleLabelSaleMatchResult resolved = ResolveFromParsedBarcode(parsed, storeId);
                    if (resolved == null)
                    {
                        continue;
                    }

                    // The match is returned whatever ResolvePrice decides; when pricing fails,
                    // Success is set back to false and FailureReason explains why, while the item
                    // fields stay filled.
                    ResolvePrice(resolved, priceTier);
                    return resolved;
                }

                // Reaching this point means no profile both parsed and resolved, so any profile
                // that parses here had its PLU rejected by the lookup. Re-parsing lets the message
                // name that profile and PLU.
                List<ScaleReadResult> partialMatches = new List<ScaleReadResult>();
                foreach (ScaleProfile profile in profiles)
                {
                    ScaleReadResult parsed = TryParse(profile, normalized);
                    if (parsed != null && parsed.Success)
                    {
                        partialMatches.Add(parsed);
                    }
                }

                string failureReason = "نوع الباركود لا ينطبق على ملفات الموازين الفعالة.";
                // Only the first such profile is reported, even if several profiles read a PLU
                // from the same scan.
                var firstMatch = partialMatches.FirstOrDefault();
                if (firstMatch != null)
                {
                    // Builds a message naming the profile and the PLU that was read, so the user
                    // can see which mapping is missing instead of a generic mismatch.
                    failureReason = "تم قراءة رمز الصنف من بروفايل " + firstMatch.ScaleProfileName +
                                    "، لكن رقم PLU " + firstMatch.ScalePLU + " غير مرتبط بصنف نشط.";
                }

                return new ScaleLabelSaleMatchResult
                {
                    Success = false,
                    FailureReason = failureReason,
                    RawBarcode = normalized,
                    StoreID = storeId
                };
            }
            catch (Exception ex)
            {
                // Logs with the Business category, while the user message below is built with the
                // Inventory category; the two arguments are independent.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Business,
                    "ScaleLabelSupportService.TryResolve",
                    null,
                    "RalveDor",
                    "ScaleLabelBarcode",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                // The raw input is returned here, rather than the normalized barcode, because the
                // exception may have happened before or during normalization.
                return new ScaleLabelSaleMatchResult
                {
                    Success = false,
                    FailureReason = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تعذر قراءة بيانات ميزان الموازنة.", MelroliaErrorCategory.Inventory),
                    RawBarcode = rawBarcode ?? string.Empty,
                    StoreID = storeId
                };
            }
        }

        /// <summary>
        /// Runs a non-query on the caller's transaction and its connection; it refuses to run
        /// without one, so statements inside SaveItemScaleSettingsForItem stay in the caller's unit
        /// of work.
        /// </summary>
        private void RunSql(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null || transaction.Connection == null)
            {
                throw new InvalidOperationException("لا توجد معاملة نشطة لتنفيذ أمر قاعدة البيانات.");
            }

            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same transaction requirement as RunSql, returning the first column of the first row that
        /// MySqlCommand.ExecuteScalar yields.
        /// </summary>
        private object ExecuteScalar(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            if (transaction == null || transaction.Connection == null)
            {
                throw new InvalidOperationException("لا توجد معاملة نشطة لتنفيذ أمر قاعدة البيانات.");
            }

            using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Both overloads answer through MelroliaSchemaProbeCache with the service's own
        /// DatabaseAccess.
        /// </summary>
        private bool TableExists(string tableName, MySqlTransaction transaction)
        {
            return MelroliaSchemaProbeCache.TableExists(_db, tableName);
        }

        private bool TableExists(string tableName)
        {
            return MelroliaSchemaProbeCache.TableExists(_db, tableName);
        }

        /// <summary>
        /// Lighter check than EnsureSchema: it only confirms that the two scale tables exist, with
        /// no column or index validation, and it sets the shared flag without taking the lock. It
        /// throws when either table is missing.
        /// </summary>
        private void EnsureSchemaReadyOnly()
        {
            if (_schemaReady)
            {
                return;
            }

            bool hasProfiles = TableExists(ItemScaleProfile.TableName);
            bool hasItemSettings = TableExists(ItemScaleItemSetting.TableName);
            if (!hasProfiles || !hasItemSettings)
            {
                throw new InvalidOperationException("بنية قاعدة البيانات الخاصة بدمج الموازين غير مكتملة. يرجى تشغيل schema.sql أو Data/ItemScaleCore.sql.");
            }

            _schemaReady = true;
        }

        /// <summary>
        /// Transaction-taking variant used when SaveItemScaleSettingsForItem is given a
        /// transaction; the outcome and the flag update match the parameterless overload.
        /// </summary>
        private void EnsureSchemaReadyOnly(MySqlTransaction transaction)
        {
            if (_schemaReady)
            {
                return;
            }

            bool hasProfiles = TableExists(ItemScaleProfile.TableName, transaction);
            bool hasItemSettings = TableExists(ItemScaleItemSetting.TableName, transaction);
            if (!hasProfiles || !hasItemSettings)
            {
                throw new InvalidOperationException("بنية قاعدة البيانات الخاصة بدمج الموازين غير مكتملة. يرجى تشغيل schema.sql أو Data/ItemScaleCore.sql.");
            }

            _schemaReady = true;
        }

        /// <summary>
        /// Double-checked locking: the unlocked read skips the lock once validated, and the second
        /// read under the lock stops two threads from both validating. The flag is set only after
        /// every validation call returns, so a throw leaves it false and the next call tries again.
        /// </summary>
        public void EnsureSchema()
        {
            if (_schemaReady)
            {
                return;
            }

            lock (_schemaLock)
            {
                if (_schemaReady)
                {
                    return;
                }

                // The application-wide schema is validated first, then the two scale tables'
                // required columns, then the settings table's unique and plain indexes.
                MelroliaSchemaContract.ValidateApplicationSchema(_db, false);
                MelroliaSchemaContract.ValidateRequiredColumns(_db, ItemScaleProfile.TableName,
                    "ScaleProfileID",
                    "ProfileName",
                    "BarcodePrefix",
                    "BarcodeLength",
                    "PluStart",
                    "PluLength",
                    "PrimaryValueKind",
                    "PrimaryValueStart",
                    "PrimaryValueLength",
                    "PrimaryValueDecimals",
                    "SecondaryValueKind",
                    "SecondaryValueStart",
                    "SecondaryValueLength",
                    "SecondaryValueDecimals",
                    "ValidateCheckDigit",
                    "IsDefault",
                    "IsActive",
                    "CreatedAt",
                    "UpdatedAt",
                    "Notes");
                MelroliaSchemaContract.ValidateRequiredColumns(_db, ItemScaleItemSetting.TableName,
                    "ScaleItemSettingID",
                    "ItemID",
                    "ScaleProfileID",
                    "ScalePLU",
                    "LabelPrintName",
                    "AcceptScaleLabel",
                    "AllowManualSale",
                    "PreventMergeLines",
                    "PriceSource",
                    "IsActive",
                    "CreatedAt",
                    "UpdatedAt",
                    "Notes");
                // The index names show that settings are unique per item and profile and per
                // profile and PLU, which is what lets a PLU lookup return at most one setting per
                // profile.
                MelroliaSchemaContract.ValidateRequiredIndexes(_db, ItemScaleItemSetting.TableName,
                    "UK_ItemScaleSettings_Item_Profile",
                    "UK_ItemScaleSettings_Profile_PLU",
                    "IDX_ItemScaleSettings_Item");
                _schemaReady = true;
            }
        }

        /// <summary>
        /// Builds the settings shape used by the item editor. It has no EnsureSchema call, and it
        /// holds exactly the columns selected by GetItemScaleSettingsByItem, so that method can
        /// fill it directly.
        /// </summary>
        public DataTable CreateEmptyItemScaleSettingsTable()
        {
            return new DataTable(ItemScaleItemSetting.TableName)
            {
                Columns =
                {
                    { "ItemID", typeof(int) },
                    { "ScaleProfileID", typeof(int) },
                    { "ScalePLU", typeof(string) },
                    { "LabelPrintName", typeof(string) },
                    { "AcceptScaleLabel", typeof(bool) },
                    { "AllowManualSale", typeof(bool) },
                    { "PreventMergeLines", typeof(bool) },
                    { "PriceSource", typeof(int) },
                    { "IsActive", typeof(bool) },
                    { "Notes", typeof(string) }
                }
            };
        }

        /// <summary>
        /// With onlyActive false the parameter becomes 0 and the WHERE clause lets every row
        /// through; with true only rows with IsActive = 1 are returned, sorted by name.
        /// </summary>
        public DataTable GetProfilesLookupTable(bool onlyActive = true)
        {
            EnsureSchema();
            var table = new DataTable();
            string sql = "SELECT ScaleProfileID, ProfileName FROM `ItemScaleProfiles` " +
                         "WHERE (@OnlyActive = 0 OR IsActive = 1) ORDER BY ProfileName";

            _db.GetData(sql, new[]
            {
                new MySqlParameter("@OnlyActive", MySqlDbType.Byte) { Value = onlyActive ? 1 : 0 }
            }, table);

            return table;
        }

        /// <summary>
        /// Returns every column of every profile, the default profile first, then active before
        /// inactive, then by name, for editing and for saving back through SaveProfiles.
        /// </summary>
        public DataTable GetProfilesManagementTable()
        {
            EnsureSchema();
            var table = new DataTable();
            _db.GetData("SELECT * FROM `ItemScaleProfiles` ORDER BY IsDefault DESC, IsActive DESC, ProfileName", null, table);
            return table;
        }

        /// <summary>
        /// Persists an edited profiles table in one InTransaction call: deletions first, then
        /// default-flag repair, then an update or insert per remaining row, then the compatibility
        /// statement. A null table returns after the schema check without opening anything.
        /// </summary>
        public void SaveProfiles(DataTable source)
        {
            EnsureSchema();
            if (source == null)
            {
                return;
            }

            _db.InTransaction(delegate ()
            {
                // Despite the variable name, only rows in the Deleted state are collected. Their
                // ID must be read from the Original version, because ADO.NET does not allow
                // reading current values of a deleted row. IDs of 0 or less belong to rows never
                // saved and are dropped.
                var changedProfiles = source.Rows.Cast<DataRow>()
                    .Where(delegate (DataRow row) { return row.RowState == DataRowState.Deleted; })
                    .Select(delegate (DataRow row) { return SafeInt(row["ScaleProfileID", DataRowVersion.Original]); })
                    .Where(delegate (int id) { return id > 0; })
                    .Distinct()
                    .ToList();
                foreach (int profileId in changedProfiles)
                {
                    // Links tied to the profile are removed before the profile row itself, so the
                    // profile delete does not leave rows that still point at it.
                    _db.RunSql(ItemScaleProductMapSchema.SqlRemoveImplicitPluPackageLinksForProfile, new[]
                    {
                        new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId }
                    });
                    _db.RunSql("DELETE FROM `ItemScaleProfiles` WHERE ScaleProfileID = @ScaleProfileID", new[]
                    {
                        new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId }
                    });
                }

                var rows = source.Rows.Cast<DataRow>()
                    .Where(delegate (DataRow row) { return row.RowState != DataRowState.Deleted; })
                    .ToList();
                // Makes at most one row the default. Example: rows A (default), B (default), C
                // give A as default and B cleared, because only the first default seen is kept.
                bool defaultAssigned = false;
                foreach (DataRow row in rows)
                {
                    // Normalizing before reading IsDefault turns DBNull or text values into real
                    // booleans, so the default check compares clean values.
                    NormalizeProfileRow(row);
                    bool isDefault = SafeBool(row["IsDefault"]);
                    if (isDefault && !defaultAssigned)
                    {
                        defaultAssigned = true;
                    }
                    else if (isDefault && defaultAssigned)
                    {
                        row["IsDefault"] = false;
                    }
                }

                // With no default chosen, the first active row in table order becomes the default;
                // if no row is active, no row is made the default.
                if (!defaultAssigned)
                {
                    DataRow preferredDefault = rows.FirstOrDefault(delegate (DataRow row) { return SafeBool(row["IsActive"]); });
                    if (preferredDefault != null)
                    {
                        preferredDefault["IsDefault"] = true;
                    }
                }

                foreach (DataRow row in rows)
                {
                    // Normalized again because the default repair above may have changed
                    // IsDefault, and the parameters must be built from final row values.
                    NormalizeProfileRow(row);
                    int profileId = SafeInt(row["ScaleProfileID"]);
                    // Value positions and lengths go through NullIfZero, so a value kind of 0
                    // (zeroed by NormalizeProfileRow) stores NULL for its start and length.
                    // ValidateCheckDigit is written as 0 when the source table has no such column.
                    var parameters = new[]
                    {
                        new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId },
                        new MySqlParameter("@ProfileName", MySqlDbType.VarChar) { Value = SafeString(row["ProfileName"]).Trim() },
                        new MySqlParameter("@BarcodePrefix", MySqlDbType.VarChar) { Value = NullIfEmpty(SafeString(row["BarcodePrefix"]).Trim()) },
                        new MySqlParameter("@BarcodeLength", MySqlDbType.Int32) { Value = SafeInt(row["BarcodeLength"]) },
                        new MySqlParameter("@PluStart", MySqlDbType.Int32) { Value = SafeInt(row["PluStart"]) },
                        new MySqlParameter("@PluLength", MySqlDbType.Int32) { Value = SafeInt(row["PluLength"]) },
                        new MySqlParameter("@PrimaryValueKind", MySqlDbType.Byte) { Value = SafeInt(row["PrimaryValueKind"]) },
                        new MySqlParameter("@PrimaryValueStart", MySqlDbType.Int32) { Value = NullIfZero(row["PrimaryValueStart"]) },
                        new MySqlParameter("@PrimaryValueLength", MySqlDbType.Int32) { Value = NullIfZero(row["PrimaryValueLength"]) },
                        new MySqlParameter("@PrimaryValueDecimals", MySqlDbType.Int32) { Value = SafeInt(row["PrimaryValueDecimals"]) },
                        new MySqlParameter("@SecondaryValueKind", MySqlDbType.Byte) { Value = SafeInt(row["SecondaryValueKind"]) },
                        new MySqlParameter("@SecondaryValueStart", MySqlDbType.Int32) { Value = NullIfZero(row["SecondaryValueStart"]) },
                        new MySqlParameter("@SecondaryValueLength", MySqlDbType.Int32) { Value = NullIfZero(row["SecondaryValueLength"]) },
                        new MySqlParameter("@SecondaryValueDecimals", MySqlDbType.Int32) { Value = SafeInt(row["SecondaryValueDecimals"]) },
                        new MySqlParameter("@IsDefault", MySqlDbType.Byte) { Value = SafeBool(row["IsDefault"]) ? 1 : 0 },
                        new MySqlParameter("@IsActive", MySqlDbType.Byte) { Value = SafeBool(row["IsActive"]) ? 1 : 0 },
                        new MySqlParameter("@Notes", MySqlDbType.VarChar) { Value = NullIfEmpty(SafeString(row["Notes"]).Trim()) },
                        new MySqlParameter("@ValidateCheckDigit", MySqlDbType.Byte) { Value = row.Table.Columns.Contains("ValidateCheckDigit") && SafeBool(row["ValidateCheckDigit"]) ? 1 : 0 }
                    };

                    // A positive ID updates the stored row and stamps UpdatedAt; anything else is
                    // treated as new and inserted, letting the database assign the ID.
                    if (profileId > 0)
                    {
                        string updateSql = "UPDATE `ItemScaleProfiles` SET " +
                                           "ProfileName = @ProfileName, BarcodePrefix = @BarcodePrefix, BarcodeLength = @BarcodeLength, " +
                                           "PluStart = @PluStart, PluLength = @PluLength, PrimaryValueKind = @PrimaryValueKind, " +
                                           "PrimaryValueStart = @PrimaryValueStart, PrimaryValueLength = @PrimaryValueLength, " +
                                           "PrimaryValueDecimals = @PrimaryValueDecimals, SecondaryValueKind = @SecondaryValueKind, " +
                                           "SecondaryValueStart = @SecondaryValueStart, SecondaryValueLength = @SecondaryValueLength, " +
                                           "SecondaryValueDecimals = @SecondaryValueDecimals, IsDefault = @IsDefault, IsActive = @IsActive, " +
                                           "ValidateCheckDigit = @ValidateCheckDigit, " +
                                           "Notes = @Notes, UpdatedAt = NOW() WHERE ScaleProfileID = @ScaleProfileID";
                        _db.RunSql(updateSql, parameters);
                    }
                    else
                    {
                        string insertSql = "INSERT INTO `ItemScaleProfiles` " +
                                           "(ProfileName, BarcodePrefix, BarcodeLength, PluStart, PluLength, PrimaryValueKind, " +
                                           "PrimaryValueStart, PrimaryValueLength, PrimaryValueDecimals, SecondaryValueKind, " +
                                           "SecondaryValueStart, SecondaryValueLength, SecondaryValueDecimals, IsDefault, IsActive, ValidateCheckDigit, Notes) " +
                                           "VALUES (@ProfileName, @BarcodePrefix, @BarcodeLength, @PluStart, @PluLength, @PrimaryValueKind, " +
                                           "@PrimaryValueStart, @PrimaryValueLength, @PrimaryValueDecimals, @SecondaryValueKind, " +
                                           "@SecondaryValueStart, @SecondaryValueLength, @SecondaryValueDecimals, @IsDefault, @IsActive, @ValidateCheckDigit, @Notes)";
                        _db.RunSql(insertSql, parameters);
                    }
                }
                // Runs once, after all profile changes, with no parameters, so it sees the final
                // set of profiles written in this transaction.
                _db.RunSql(ItemScaleSettingValidationSql.SqlEnforceProfileCompatibilityTrigger, null);
            });
        }

        /// <summary>
        /// Always returns the shape from CreateEmptyItemScaleSettingsTable; for an itemId of 0 or
        /// less it returns that table empty without querying.
        /// </summary>
        public DataTable GetItemScaleSettingsByItem(int itemId)
        {
            EnsureSchema();
            DataTable table = CreateEmptyItemScaleSettingsTable();
            if (itemId <= 0)
            {
                return table;
            }

            string sql = "SELECT ItemID, ScaleProfileID, ScalePLU, LabelPrintName, AcceptScaleLabel, AllowManualSale, " +
                         "PreventMergeLines, PriceSource, IsActive, Notes " +
                         "FROM `ItemScaleSettings` WHERE ItemID = @ItemID ORDER BY ScaleProfileID";
            _db.GetData(sql, new[]
            {
                new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = itemId }
            }, table);
            return table;
        }

        /// <summary>
        /// Runs the full schema validation, then saves through the overload with no transaction and
        /// requireReadySchema false, so the rows are written inside a new InTransaction call.
        /// </summary>
        public void SaveItemScaleSettingsForItem(int itemId, DataTable settings)
        {
            EnsureSchema();
            SaveItemScaleSettingsForItem(itemId, settings, null, false);
        }

        /// <summary>
        /// With requireReadySchema true only table existence is checked, through the
        /// transaction-aware variant when a transaction is passed; with false the full EnsureSchema
        /// runs. A given transaction is used as is, and otherwise the work is passed to
        /// InTransaction.
        /// </summary>
        public void SaveItemScaleSettingsForItem(int itemId, DataTable settings, MySqlTransaction transaction, bool requireReadySchema = true)
        {
            if (requireReadySchema)
            {
                if (transaction != null)
                {
                    EnsureSchemaReadyOnly(transaction);
                }
                else
                {
                    EnsureSchemaReadyOnly();
                }
            }
            else
            {
                EnsureSchema();
            }
            // itemId is only checked to be positive here; each row is saved under its own ItemID
            // column, not under this argument.
            if (itemId <= 0 || settings == null)
            {
                return;
            }

            Action persist = delegate
            {
                foreach (DataRow row in settings.Rows)
                {
                    // Rows in the Deleted state are skipped, so removing a row from the table
                    // issues no statement for it; clearing a row's values is what leads to a
                    // delete below.
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    NormalizeItemSettingRow(row);
                    int rowItemId = SafeInt(row["ItemID"]);
                    int profileId = SafeInt(row["ScaleProfileID"]);
                    // Rows without a positive ItemID are skipped silently, before the profile is
                    // checked.
                    if (rowItemId <= 0)
                    {
                        continue;
                    }

                    // A row with no PLU, no print name and both IsActive and AcceptScaleLabel
                    // false counts as empty, and the stored setting for that item and profile is
                    // deleted instead of saved.
                    if (!HasMeaningfulItemSettingRow(row))
                    {
                        if (transaction != null)
                        {
                            RunSql(ItemScaleItemSettingSchema.SqlDeleteExistingSetting, new[]
                            {
                                new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = rowItemId },
                                new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId }
                            }, transaction);
                        }
                        else
                        {
                            _db.RunSql(ItemScaleItemSettingSchema.SqlDeleteExistingSetting, new[]
                            {
                                new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = rowItemId },
                                new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId }
                            });
                        }
                        continue;
                    }

                    // A meaningful row must name a saved profile. The throw escapes the loop, so
                    // rows already written in this pass stay in the caller's transaction, or go to
                    // InTransaction, to be dealt with there.
                    if (profileId <= 0)
                    {
                        throw new InvalidOperationException("تعذر حفظ ربط الصنف بالميزان لأن الملف غير معروف.");
                    }

                    // The same statement and parameters are sent either way; the branch only picks
                    // the caller's transaction through the private RunSql or the
                    // DatabaseAccess.RunSql path.
                    if (transaction != null)
                    {
                        // Booleans are sent as Bit 1 or 0, and an empty print name or note is sent
                        // as NULL, while the PLU is always sent as trimmed text, even when empty.
                        RunSql(ItemScaleItemSettingSchema.SqlUpdateExistingSetting, new[]
                        {
                            new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = rowItemId },
                            new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId },
                            new MySqlParameter("@ScalePLU", MySqlDbType.VarChar) { Value = SafeString(row["ScalePLU"]).Trim() },
                            new MySqlParameter("@LabelPrintName", MySqlDbType.VarChar) { Value = NullIfEmpty(SafeString(row["LabelPrintName"]).Trim()) },
                            new MySqlParameter("@AcceptScaleLabel", MySqlDbType.Bit) { Value = SafeBool(row["AcceptScaleLabel"]) ? 1 : 0 },
                            new MySqlParameter("@AllowManualSale", MySqlDbType.Bit) { Value = SafeBool(row["AllowManualSale"]) ? 1 : 0 },
                            new MySqlParameter("@PreventMergeLines", MySqlDbType.Bit) { Value = SafeBool(row["PreventMergeLines"]) ? 1 : 0 },
                            new MySqlParameter("@PriceSource", MySqlDbType.Int32) { Value = SafeInt(row["PriceSource"]) },
                            new MySqlParameter("@IsActive", MySqlDbType.Bit) { Value = SafeBool(row["IsActive"]) ? 1 : 0 },
                            new MySqlParameter("@Notes", MySqlDbType.VarChar) { Value = NullIfEmpty(SafeString(row["Notes"]).Trim()) }
                        }, transaction);
                    }
                    else
                    {
                        _db.RunSql(ItemScaleItemSettingSchema.SqlUpdateExistingSetting, new[]
                        {
                            new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = rowItemId },
                            new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = profileId },
                            new MySqlParameter("@ScalePLU", MySqlDbType.VarChar) { Value = SafeString(row["ScalePLU"]).Trim() },
                            new MySqlParameter("@LabelPrintName", MySqlDbType.VarChar) { Value = NullIfEmpty(SafeString(row["LabelPrintName"]).Trim()) },
                            new MySqlParameter("@AcceptScaleLabel", MySqlDbType.Bit) { Value = SafeBool(row["AcceptScaleLabel"]) ? 1 : 0 },
                            new MySqlParameter("@AllowManualSale", MySqlDbType.Bit) { Value = SafeBool(row["AllowManualSale"]) ? 1 : 0 },
                            new MySqlParameter("@PreventMergeLines", MySqlDbType.Bit) { Value = SafeBool(row["PreventMergeLines"]) ? 1 : 0 },
                            new MySqlParameter("@PriceSource", MySqlDbType.Int32) { Value = SafeInt(row["PriceSource"]) },
                            new MySqlParameter("@IsActive", MySqlDbType.Bit) { Value = SafeBool(row["IsActive"]) ? 1 : 0 },
                            new MySqlParameter("@Notes", MySqlDbType.VarChar) { Value = NullIfEmpty(SafeString(row["Notes"]).Trim()) }
                        });
                    }
                }
            };

            // The delegate is built once so the same loop runs either directly in the caller's
            // transaction or wrapped by InTransaction.
            if (transaction != null)
            {
                persist();
            }
            else
            {
                _db.InTransaction(persist);
            }
        }

        /// <summary>
        /// Maps each row of the active-profiles query into a ScaleProfile. The value kinds are cast
        /// straight from integers, and NULL positions or lengths read back as 0, which
        /// ParseNumericToken treats as no value.
        /// </summary>
        private List<ScaleProfile> LoadActiveProfiles()
        {
            DataTable table = new DataTable();
            _db.GetData(ItemScaleProductMapSchema.SqlSelectActiveProfiles, null, table);

            List<ScaleProfile> list = new List<ScaleProfile>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(new ScaleProfile
                {
                    ScaleProfileID = SafeInt(row["ScaleProfileID"]),
                    ProfileName = SafeString(row["ProfileName"]),
                    BarcodePrefix = SafeString(row["BarcodePrefix"]),
                    BarcodeLength = SafeInt(row["BarcodeLength"]),
                    PluStart = SafeInt(row["PluStart"]),
                    PluLength = SafeInt(row["PluLength"]),
                    PrimaryValueKind = (ScaleLabelValueKind)SafeInt(row["PrimaryValueKind"]),
                    PrimaryValueStart = SafeInt(row["PrimaryValueStart"]),
                    PrimaryValueLength = SafeInt(row["PrimaryValueLength"]),
                    PrimaryValueDecimals = SafeInt(row["PrimaryValueDecimals"]),
                    SecondaryValueKind = (ScaleLabelValueKind)SafeInt(row["SecondaryValueKind"]),
                    SecondaryValueStart = SafeInt(row["SecondaryValueStart"]),
                    SecondaryValueLength = SafeInt(row["SecondaryValueLength"]),
                    SecondaryValueDecimals = SafeInt(row["SecondaryValueDecimals"]),
                    IsDefault = SafeBool(row["IsDefault"]),
                    IsActive = SafeBool(row["IsActive"]),
                    ValidateCheckDigit = SafeBool(row["ValidateCheckDigit"])
                });
            }

            return list;
        }

        /// <summary>
        /// Used only when no active profile exists: 13 digits starting with "2", PLU at 1-based
        /// positions 3 to 7 and a weight in positions 8 to 12 with three decimals. For
        /// "2012345012509" that gives PLU "12345" and weight "01250", which is 1.25.
        /// </summary>
        private ScaleProfile CreateDefaultEanProfile()
        {
            return new ScaleProfile
            {
                ScaleProfileID = 0,
                ProfileName = "EAN13 ميزان افتراضي",
                BarcodePrefix = "2",
                BarcodeLength = 13,
                PluStart = 3,
                PluLength = 5,
                PrimaryValueKind = ScaleLabelValueKind.Weight,
                PrimaryValueStart = 8,
                PrimaryValueLength = 5,
                PrimaryValueDecimals = 3,
                SecondaryValueKind = ScaleLabelValueKind.None,
                IsDefault = true,
                IsActive = true
            };
        }

        /// <summary>
        /// Any mismatch returns a default ScaleReadResult, which TryResolve treats as a failure.
        /// Checks run in order: exact length when BarcodeLength is positive, ordinal prefix,
        /// optional check digit, then a non-empty PLU slice. Value tokens that cannot be read come
        /// back as null without failing the parse.
        /// </summary>
        private ScaleReadResult TryParse(ScaleProfile profile, string normalizedBarcode)
        {
            if (profile == null || string.IsNullOrWhiteSpace(normalizedBarcode))
            {
                return new ScaleReadResult();
            }

            // A BarcodeLength of 0 or less turns the length check off, so such a profile accepts
            // scans of any length that pass the other checks.
            if (profile.BarcodeLength > 0 && normalizedBarcode.Length != profile.BarcodeLength)
            {
                return new ScaleReadResult();
            }

            if (!string.IsNullOrWhiteSpace(profile.BarcodePrefix) &&
                !normalizedBarcode.StartsWith(profile.BarcodePrefix, StringComparison.Ordinal))
            {
                return new ScaleReadResult();
            }

            if (profile.ValidateCheckDigit && !IsValidCheckDigit(normalizedBarcode))
            {
                return new ScaleReadResult();
            }

            string plu = ExtractSlice(normalizedBarcode, profile.PluStart, profile.PluLength);
            if (string.IsNullOrWhiteSpace(plu))
            {
                return new ScaleReadResult();
            }

            return new ScaleReadResult
            {
                Success = true,
                RawBarcode = normalizedBarcode,
                ScalePLU = plu,
                ScaleProfileID = profile.ScaleProfileID,
                ScaleProfileName = profile.ProfileName,
                PrimaryKind = profile.PrimaryValueKind,
                SecondaryKind = profile.SecondaryValueKind,
                PrimaryValue = ParseNumericToken(normalizedBarcode, profile.PrimaryValueKind, profile.PrimaryValueStart, profile.PrimaryValueLength, profile.PrimaryValueDecimals),
                SecondaryValue = ParseNumericToken(normalizedBarcode, profile.SecondaryValueKind, profile.SecondaryValueStart, profile.SecondaryValueLength, profile.SecondaryValueDecimals)
            };
        }

        /// <summary>
        /// Looks up the product by PLU, profile, store and the current cost policy, and returns
        /// null when no row comes back. When several rows come back only the first is used. Money
        /// and stock fields pass through SafeDecimal and flags through SafeBool, so NULL columns
        /// become 0 or false.
        /// </summary>
        private ScaleLabelSaleMatchResult ResolveFromParsedBarcode(ScaleReadResult parsed, int storeId)
        {
            DataTable table = new DataTable();
            int costPolicy = (int)AppForms.Settings.AppCostSettings.CurrentPolicy;
            string sql = ItemScaleProductMapSchema.SqlSelectResolvedProductByPlu;

            _db.GetData(sql, new[]
            {
                new MySqlParameter("@ScalePLU", MySqlDbType.VarChar) { Value = parsed.ScalePLU },
                new MySqlParameter("@ScaleProfileID", MySqlDbType.Int32) { Value = parsed.ScaleProfileID },
                new MySqlParameter("@StoreID", MySqlDbType.Int32) { Value = storeId },
                new MySqlParameter("@CostPolicy", MySqlDbType.Int32) { Value = costPolicy }
            }, table);

            if (table.Rows.Count == 0)
            {
                return null;
            }

            DataRow row = table.Rows[0];
            return new ScaleLabelSaleMatchResult
            {
                Success = true,
                RawBarcode = parsed.RawBarcode,
                ScalePLU = parsed.ScalePLU,
                ScaleProfileID = parsed.ScaleProfileID,
                ScaleProfileName = parsed.ScaleProfileName,
                ItemUnitID = SafeInt(row["ItemUnitID"]),
                ItemID = SafeInt(row["ItemID"]),
                ItemType = SafeInt(row["ItemType"]),
                StoreID = storeId,
                PrimaryBarcode = SafeString(row["Barcode"]),
                ItemCode = SafeString(row["ItemCode"]),
                ItemName = SafeString(row["ItemName"]),
                LabelPrintName = SafeString(row["LabelPrintName"]),
                UnitName = SafeString(row["UnitName"]),
                CurrQty = SafeDecimal(row["CurrQty"]),
                PurPrice = SafeDecimal(row["PurPrice"]),
                Cost = SafeDecimal(row["Cost"]),
                SalePrice1 = SafeDecimal(row["SalePrice1"]),
                SalePrice2 = SafeDecimal(row["SalePrice2"]),
                SalePrice3 = SafeDecimal(row["SalePrice3"]),
                SalePrice4 = SafeDecimal(row["SalePrice4"]),
                AcceptScaleLabel = SafeBool(row["AcceptScaleLabel"]),
                AllowManualSale = SafeBool(row["AllowManualSale"]),
                PreventMergeLines = SafeBool(row["PreventMergeLines"]),
                PriceSource = SafeInt(row["PriceSource"]),
                PrimaryKind = parsed.PrimaryKind,
                SecondaryKind = parsed.SecondaryKind,
                PrimaryValue = parsed.PrimaryValue,
                SecondaryValue = parsed.SecondaryValue
            };
        }

        /// <summary>
        /// Picks one pricing rule by what the label carries, in this order: weight and total,
        /// weight only, total only, unit price only, nothing. Quantity, UnitPrice, LineTotal and
        /// Success are written onto the match, and the return value repeats Success.
        /// </summary>
        private bool ResolvePrice(ScaleLabelSaleMatchResult match, int priceTier)
        {
            // A tier of 0 or less is taken as tier 1. An item PriceSource of 1 to 4 replaces the
            // requested tier, and any other PriceSource leaves it alone.
            int resolvedPriceTier = priceTier <= 0 ? 1 : priceTier;
            if (match.PriceSource >= 1 && match.PriceSource <= 4)
            {
                resolvedPriceTier = match.PriceSource;
            }

            decimal fallbackSalePrice = match.GetPreferredSalePrice(resolvedPriceTier);
            // If the chosen tier price is 0 or less, Cost is used when positive and PurPrice
            // otherwise, so an item with no sale price can still be priced from its cost.
            if (fallbackSalePrice <= 0)
            {
                fallbackSalePrice = match.Cost > 0 ? match.Cost : match.PurPrice;
            }

            decimal? labeledWeight = GetDecimalByKind(match, ScaleLabelValueKind.Weight);
            decimal? labeledTotal = GetDecimalByKind(match, ScaleLabelValueKind.Total);
            decimal? labeledUnitPrice = GetDecimalByKind(match, ScaleLabelValueKind.UnitPrice);
            bool isWeighedItemType = match.ItemType == ItemTypePolicy.WeightedStock;

            // Weight 1.25 with total 15 gives quantity 1.25, total 15 and unit price 15 / 1.25 =
            // 12. The label's own total is kept, and the unit price is derived from it.
            if (labeledWeight.HasValue && labeledWeight.Value > 0 && labeledTotal.HasValue && labeledTotal.Value > 0)
            {
                match.Quantity = NormalizeMoney(labeledWeight.Value);
                match.LineTotal = NormalizeMoney(labeledTotal.Value);
                match.UnitPrice = match.Quantity > 0 ? NormalizeMoney(match.LineTotal / match.Quantity) : 0;
                match.Success = match.Quantity > 0 && match.UnitPrice >= 0;
                if (!match.Success)
                {
                    match.FailureReason = "تعذر اشتقاق كمية البيع من قيمة الميزان والإجمالي.";
                }
                return match.Success;
            }

            // With a weight but no total, a positive label unit price wins over the item price.
            // Example: weight 1.25 at an item price of 8 gives a line total of 10.
            if (labeledWeight.HasValue && labeledWeight.Value > 0)
            {
                match.Quantity = NormalizeMoney(labeledWeight.Value);
                match.UnitPrice = labeledUnitPrice.HasValue && labeledUnitPrice.Value > 0
                    ? NormalizeMoney(labeledUnitPrice.Value)
                    : NormalizeMoney(fallbackSalePrice);
                match.LineTotal = NormalizeMoney(match.Quantity * match.UnitPrice);
                match.Success = match.Quantity > 0;
                if (!match.Success)
                {
                    match.FailureReason = "الوزن المستخرج من الباركود غير صالح.";
                }
                return match.Success;
            }

            // A total alone is split by the item's price. Total 15 at fallback price 12 gives
            // quantity 1.25; a fallback price of 0 or less fails before any division.
            if (labeledTotal.HasValue && labeledTotal.Value > 0)
            {
                if (fallbackSalePrice <= 0)
                {
                    match.Success = false;
                    match.FailureReason = "الصنف لا يملك سعر بيع صالح لاشتقاق الكمية من إجمالي الباركود.";
                    return false;
                }

                match.LineTotal = NormalizeMoney(labeledTotal.Value);
                match.UnitPrice = NormalizeMoney(fallbackSalePrice);
                match.Quantity = match.UnitPrice > 0 ? NormalizeMoney(match.LineTotal / match.UnitPrice) : 0;
                match.Success = match.Quantity > 0;
                if (!match.Success)
                {
                    match.FailureReason = "تعذر احتساب الكمية من إجمالي الباركود.";
                }
                return match.Success;
            }

            // A unit price alone is enough only for items that are not weighed: they sell one unit
            // at that price, while a weighed item type fails because it has no quantity.
            if (labeledUnitPrice.HasValue && labeledUnitPrice.Value > 0)
            {
                match.UnitPrice = NormalizeMoney(labeledUnitPrice.Value);
                if (isWeighedItemType)
                {
                    match.Success = false;
                    match.FailureReason = "الصنف الموزون يحتاج كمية أو إجمالي واضح من الميزان؛ قيمة الباركود وحدها لا تكفي للحفظ الصحيح.";
                    return false;
                }

                match.Quantity = 1m;
                match.LineTotal = NormalizeMoney(match.UnitPrice * match.Quantity);
                match.Success = true;
                return match.Success;
            }

            // With no usable value on the label, a weighed item fails. Any other item sells one
            // unit at the fallback price, which may be 0, since Success here depends only on
            // quantity.
            if (isWeighedItemType)
            {
                match.Success = false;
                match.FailureReason = "الصنف الموزون لا يحتوي قيمة وزن مستخرجة من الباركود.";
                return false;
            }

            match.Quantity = 1m;
            match.UnitPrice = NormalizeMoney(fallbackSalePrice);
            match.LineTotal = NormalizeMoney(match.Quantity * match.UnitPrice);
            match.Success = match.Quantity > 0;
            if (!match.Success)
            {
                match.FailureReason = "تعذر تحديد السعر المطلوب لبيع الصنف.";
            }
            return match.Success;
        }

        /// <summary>
        /// Finds which slot, primary or secondary, carries the requested kind, and checks the
        /// primary slot first. If both slots carry the same kind, the secondary value is never
        /// read.
        /// </summary>
        private static decimal? GetDecimalByKind(ScaleLabelSaleMatchResult match, ScaleLabelValueKind kind)
        {
            if (match == null)
            {
                return null;
            }

            if (match.PrimaryKind == kind)
            {
                return match.PrimaryValue;
            }

            if (match.SecondaryKind == kind)
            {
                return match.SecondaryValue;
            }

            return null;
        }

        /// <summary>
        /// Reads a digits-only token and shifts the decimal point by dividing by ten for each
        /// decimal. Example: "01250" with 3 decimals gives 1250 / 1000 = 1.25. A kind of None, a
        /// start or length of 0 or less, an out-of-range slice or an unparsable token all give
        /// null.
        /// </summary>
        private static decimal? ParseNumericToken(string barcode, ScaleLabelValueKind kind, int start, int length, int decimals)
        {
            if (kind == ScaleLabelValueKind.None || start <= 0 || length <= 0)
            {
                return null;
            }

            string rawToken = ExtractSlice(barcode, start, length);
            if (string.IsNullOrWhiteSpace(rawToken))
            {
                return null;
            }

            decimal result;
            if (!decimal.TryParse(rawToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return null;
            }

            if (decimals > 0)
            {
                decimal divider = 1m;
                for (int i = 0; i < decimals; i++)
                {
                    divider *= 10m;
                }
                result /= divider;
            }

            return NormalizeMoney(result);
        }

        /// <summary>
        /// Positions are 1-based, as stored in the profiles. Start 3 with length 5 on
        /// "2012345012509" gives "12345". A slice that runs past the end returns empty rather than
        /// a shorter string, so start 10 with length 5 on 13 digits gives empty.
        /// </summary>
        private static string ExtractSlice(string text, int start, int length)
        {
            if (string.IsNullOrWhiteSpace(text) || start <= 0 || length <= 0)
            {
                return string.Empty;
            }

            int zeroBasedStart = start - 1;
            if (zeroBasedStart >= text.Length)
            {
                return string.Empty;
            }

            if ((zeroBasedStart + length) > text.Length)
            {
                return string.Empty;
            }

            return text.Substring(zeroBasedStart, length);
        }

        /// <summary>
        /// Computes an EAN/UPC-style check digit. From the second-last digit leftward, digits are
        /// weighted 3, 1, 3, 1, and so on. For "2012345012509" the weighted sum is 41, (10 - 41 %
        /// 10) % 10 is 9, and that matches the last digit. Any non-digit, or a string shorter than
        /// two characters, fails.
        /// </summary>
        internal static bool IsValidCheckDigit(string barcode)
        {
            if (string.IsNullOrEmpty(barcode) || barcode.Length < 2)
            {
                return false;
            }

            int sum = 0;
            int multiplier = 3;
            for (int i = barcode.Length - 2; i >= 0; i--)
            {
                int digit = barcode[i] - '0';
                if (digit < 0 || digit > 9)
                {
                    return false;
                }

                sum += digit * multiplier;
                multiplier = multiplier == 3 ? 1 : 3;
            }

            int computed = (10 - (sum % 10)) % 10;
            return computed == (barcode[barcode.Length - 1] - '0');
        }

        private static string NormalizeBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return string.Empty;
            }

            // char.IsDigit also accepts Unicode decimal digits from other scripts, and these are
            // kept as they are, not converted to ASCII digits.
            return new string(barcode.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Rounds to six decimals, midpoint away from zero, so 10 / 3 becomes 3.333333. It applies
        /// to quantities and parsed label values as well as money.
        /// </summary>
        private static decimal NormalizeMoney(decimal value)
        {
            return decimal.Round(value, 6, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Cleans a profile row in place before it is saved. Barcode length, PLU start and PLU
        /// length are raised to at least 1, so a stored BarcodeLength of 0 becomes 1. When a value
        /// kind is 0, its start and length are forced to 0, so NullIfZero later stores them as
        /// NULL.
        /// </summary>
        private static void NormalizeProfileRow(DataRow row)
        {
            if (row == null)
            {
                return;
            }

            row["ProfileName"] = SafeString(row["ProfileName"]).Trim();
            row["BarcodePrefix"] = SafeString(row["BarcodePrefix"]).Trim();
            row["BarcodeLength"] = Math.Max(1, SafeInt(row["BarcodeLength"]));
            row["PluStart"] = Math.Max(1, SafeInt(row["PluStart"]));
            row["PluLength"] = Math.Max(1, SafeInt(row["PluLength"]));
            row["PrimaryValueKind"] = Math.Max(0, SafeInt(row["PrimaryValueKind"]));
            // Reads PrimaryValueKind after the line above has already clamped it, so a negative
            // kind counts as 0 here too.
            row["PrimaryValueStart"] = SafeInt(row["PrimaryValueKind"]) == 0 ? 0 : Math.Max(1, SafeInt(row["PrimaryValueStart"]));
            row["PrimaryValueLength"] = SafeInt(row["PrimaryValueKind"]) == 0 ? 0 : Math.Max(1, SafeInt(row["PrimaryValueLength"]));
            row["PrimaryValueDecimals"] = Math.Max(0, SafeInt(row["PrimaryValueDecimals"]));
            row["SecondaryValueKind"] = Math.Max(0, SafeInt(row["SecondaryValueKind"]));
            row["SecondaryValueStart"] = SafeInt(row["SecondaryValueKind"]) == 0 ? 0 : Math.Max(1, SafeInt(row["SecondaryValueStart"]));
            row["SecondaryValueLength"] = SafeInt(row["SecondaryValueKind"]) == 0 ? 0 : Math.Max(1, SafeInt(row["SecondaryValueLength"]));
            row["SecondaryValueDecimals"] = Math.Max(0, SafeInt(row["SecondaryValueDecimals"]));
            row["IsDefault"] = SafeBool(row["IsDefault"]);
            row["IsActive"] = SafeBool(row["IsActive"]);
            row["Notes"] = SafeString(row["Notes"]).Trim();
        }

        /// <summary>
        /// Trims texts and turns NULL or text flags and numbers into typed values, so
        /// HasMeaningfulItemSettingRow and the parameter building below see consistent values.
        /// </summary>
        private static void NormalizeItemSettingRow(DataRow row)
        {
            if (row == null)
            {
                return;
            }

            row["ScaleProfileID"] = SafeInt(row["ScaleProfileID"]);
            row["ScalePLU"] = SafeString(row["ScalePLU"]).Trim();
            row["LabelPrintName"] = SafeString(row["LabelPrintName"]).Trim();
            row["AcceptScaleLabel"] = SafeBool(row["AcceptScaleLabel"]);
            row["AllowManualSale"] = SafeBool(row["AllowManualSale"]);
            row["PreventMergeLines"] = SafeBool(row["PreventMergeLines"]);
            row["PriceSource"] = SafeInt(row["PriceSource"]);
            row["IsActive"] = SafeBool(row["IsActive"]);
            row["Notes"] = SafeString(row["Notes"]).Trim();
        }

        /// <summary>
        /// Returns false for a non-positive ItemID. Otherwise a PLU, a print name, IsActive or
        /// AcceptScaleLabel is enough to keep the row; PriceSource, AllowManualSale,
        /// PreventMergeLines and Notes alone do not count.
        /// </summary>
        private static bool HasMeaningfulItemSettingRow(DataRow row)
        {
            int itemId = SafeInt(row["ItemID"]);
            string pluValue = SafeString(row["ScalePLU"]).Trim();
            bool isActive = SafeBool(row["IsActive"]);
            bool acceptScaleLabel = SafeBool(row["AcceptScaleLabel"]);
            string printName = SafeString(row["LabelPrintName"]).Trim();

            return itemId > 0 && (!string.IsNullOrWhiteSpace(pluValue) || !string.IsNullOrWhiteSpace(printName) || isActive || acceptScaleLabel);
        }

        private static object NullIfEmpty(string value)
        {
            // Whitespace-only text counts as empty and is written as NULL.
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value;
        }

        private static object NullIfZero(object value)
        {
            // Zero and negative values, and anything SafeInt cannot read, are written as NULL.
            int intValue = SafeInt(value);
            return intValue > 0 ? (object)intValue : DBNull.Value;
        }

        /// <summary>
        /// Accepts bool and the signed integer types from sbyte to long, where any non-zero value
        /// is true. Text is accepted as "1", "0", or anything bool.TryParse reads, such as "True".
        /// Null, DBNull and everything else give false.
        /// </summary>
        private static bool SafeBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (value is byte byteValue)
            {
                return byteValue != 0;
            }

            if (value is sbyte sbyteValue)
            {
                return sbyteValue != 0;
            }

            if (value is short shortValue)
            {
                return shortValue != 0;
            }

            if (value is int intValue)
            {
                return intValue != 0;
            }

            if (value is long longValue)
            {
                return longValue != 0;
            }

            string text = Convert.ToString(value)?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (text == "1")
            {
                return true;
            }

            if (text == "0")
            {
                return false;
            }

            bool parsedBool;
            if (bool.TryParse(text, out parsedBool))
            {
                return parsedBool;
            }

            return false;
        }

        /// <summary>
        /// Goes through text and int.TryParse, so a value such as 2.5, a bool, or a number beyond
        /// int's range yields 0 rather than throwing.
        /// </summary>
        private static int SafeInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            int parsed;
            return int.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Tries invariant-culture parsing with NumberStyles.Any first, then the current culture
        /// with default styles; null, DBNull or text that neither accepts gives 0.
        /// </summary>
        private static decimal SafeDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            decimal parsed;
            if (decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            if (decimal.TryParse(Convert.ToString(value), out parsed))
            {
                return parsed;
            }

            return 0m;
        }

        private static string SafeString(object value)
        {
            // Trims as well as converting, so callers that trim again get the same result; null
            // and DBNull give an empty string.
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value)?.Trim() ?? string.Empty;
        }

        // Tables of the scale-label feature (the settings table as its index names show) and the
        // service's SQL catalog; the SQL text is not part of the source, so each query holds its
        // own name and fails at run time.
        private static class ItemScaleProfile
        {
            public const string TableName = "ItemScaleProfiles";
        }

        private static class ItemScaleItemSetting
        {
            public const string TableName = "ItemScaleSettings";
        }

        private static class ItemScaleItemSettingSchema
        {
            public const string SqlDeleteExistingSetting = nameof(SqlDeleteExistingSetting);
            public const string SqlUpdateExistingSetting = nameof(SqlUpdateExistingSetting);
        }

        private static class ItemScaleSettingValidationSql
        {
            public const string SqlEnforceProfileCompatibilityTrigger = nameof(SqlEnforceProfileCompatibilityTrigger);
        }

        private static class ItemScaleProductMapSchema
        {
            /// <summary>
            /// The first of these runs in SaveProfiles before each profile delete; the other two
            /// serve TryResolve's profile load and PLU lookup.
            /// </summary>
            public const string SqlRemoveImplicitPluPackageLinksForProfile = nameof(SqlRemoveImplicitPluPackageLinksForProfile);
            public const string SqlSelectActiveProfiles = nameof(SqlSelectActiveProfiles);
            public const string SqlSelectResolvedProductByPlu = nameof(SqlSelectResolvedProductByPlu);
        }
    }
}
