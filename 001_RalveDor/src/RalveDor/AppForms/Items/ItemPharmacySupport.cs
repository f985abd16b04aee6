/*
 * Stores, reads and interprets an optional pharmacy profile per item in the
 * items_pharma_profile_items table. ItemPharmacyProfile carries the row's fields.
 * ItemPharmacyProfileService checks the table's columns, loads one row by ItemID, upserts or
 * deletes it, and turns a profile plus an item type into an ItemPharmacyBehavior. Saving a profile
 * that holds no value deletes the row instead, so a row is kept only while some field is set.
 * Batch and expiry tracking come from the item type, while the prescription, controlled-drug and
 * cold-storage flags come from the profile, and a missing profile gives false for each of those.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Stock;

namespace RalveDor.AppForms.Items
{
    public sealed class ItemPharmacyProfile
    {
        /// <summary>
        /// Must be positive before Save accepts the profile; Load fills it from the row.
        /// </summary>
        public int ItemID { get; set; }
        /// <summary>
        /// Defaults to 30. Load clamps stored negatives to 0, and BuildParameters writes 30 for any
        /// value of 0 or less.
        /// </summary>
        public int DefaultExpiryAlertDays { get; set; } = 30;
        public bool IsEnabled { get; set; }
        public string ScientificName { get; set; }
        public string ActiveIngredient { get; set; }
        public string Concentration { get; set; }
        public string Alternatives { get; set; }
        public string Dosage { get; set; }
        public string Manufacturer { get; set; }
        public string PharmaCompany { get; set; }
        public string PharmaForm { get; set; }
        public string PharmaCategory { get; set; }
        public string StorageConditions { get; set; }
        public string Notes { get; set; }
        public bool PrescriptionRequired { get; set; }
        public bool ControlledDrug { get; set; }
        public bool ColdStorage { get; set; }

        /// <summary>
        /// True when any flag is set or any text field holds non-whitespace text. ItemID and
        /// DefaultExpiryAlertDays are not part of the test, so a profile that only changes the
        /// alert-day count counts as empty and Save deletes its row.
        /// </summary>
        public bool HasAnyValue()
        {
            return IsEnabled
                || PrescriptionRequired
                || ControlledDrug
                || ColdStorage
                || !string.IsNullOrWhiteSpace(ScientificName)
                || !string.IsNullOrWhiteSpace(ActiveIngredient)
                || !string.IsNullOrWhiteSpace(Concentration)
                || !string.IsNullOrWhiteSpace(Alternatives)
                || !string.IsNullOrWhiteSpace(Dosage)
                || !string.IsNullOrWhiteSpace(Manufacturer)
                || !string.IsNullOrWhiteSpace(PharmaCompany)
                || !string.IsNullOrWhiteSpace(PharmaForm)
                || !string.IsNullOrWhiteSpace(PharmaCategory)
                || !string.IsNullOrWhiteSpace(StorageConditions)
                || !string.IsNullOrWhiteSpace(Notes);
        }
    }

    /// <summary>
    /// Resolved handling rules for one item, built by ResolveBehavior; Profile is the loaded
    /// profile, or null when there is none.
    /// </summary>
    public sealed class ItemPharmacyBehavior
    {
        public int ItemID { get; set; }
        public int ItemType { get; set; }
        public bool IsPharmacyItem { get; set; }
        public bool RequiresBatchTracking { get; set; }
        public bool RequiresExpiryTracking { get; set; }
        public bool RequiresPrescription { get; set; }
        public bool IsControlledDrug { get; set; }
        public bool IsColdStorage { get; set; }
        public ItemPharmacyProfile Profile { get; set; }
    }

    public static class ItemPharmacyProfileService
    {
        /// <summary>
        /// Runs the application-wide schema check, then throws on the first required column the
        /// table lacks; it creates nothing. Load calls it before every query.
        /// </summary>
        public static void EnsureTable(DatabaseAccess db)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            MelroliaSchemaContract.ValidateApplicationSchema(db, false);

            string[] requiredColumns =
            {
                "ItemID",
                "IsEnabled",
                "ScientificName",
                "ActiveIngredient",
                "Concentration",
                "Alternatives",
                "Dosage",
                "Manufacturer",
                "PharmaCompany",
                "PharmaForm",
                "PharmaCategory",
                "StorageConditions",
                "Notes",
                "PrescriptionRequired",
                "ControlledDrug",
                "ColdStorage",
                "DefaultExpiryAlertDays"
            };

            foreach (string columnName in requiredColumns)
            {
                if (!HasColumn(db, columnName))
                {
                    // The message names the missing column; for example, a table without
                    // ColdStorage fails here before DefaultExpiryAlertDays is probed.
                    throw new InvalidOperationException("جدول ملف الأصناف الصيدلانية ناقص العمود " + columnName + ".");
                }
            }
        }

        public static ItemPharmacyProfile Load(DatabaseAccess db, int itemId)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            // Non-positive IDs return null without touching the database or running the schema
            // check.
            if (itemId <= 0)
            {
                return null;
            }

            EnsureTable(db);

            // LIMIT 1 means at most one row is read for the ID.
            var dt = new DataTable();
            db.GetData(
                "SELECT * FROM items_pharma_profile_items WHERE ItemID = @ItemID LIMIT 1",
                new[] { new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = itemId } },
                dt);

            if (dt.Rows.Count == 0)
            {
                return null;
            }

            DataRow row = dt.Rows[0];
            // Columns go through the tolerant Read helpers, so NULL text becomes an empty string,
            // a NULL flag becomes false and a NULL number becomes 0.
            return new ItemPharmacyProfile
            {
                ItemID = ReadInt(row["ItemID"]),
                IsEnabled = ReadBool(row["IsEnabled"]),
                ScientificName = ReadString(row["ScientificName"]),
                ActiveIngredient = ReadString(row["ActiveIngredient"]),
                Concentration = ReadString(row["Concentration"]),
                Alternatives = ReadString(row["Alternatives"]),
                Dosage = ReadString(row["Dosage"]),
                Manufacturer = ReadString(row["Manufacturer"]),
                PharmaCompany = ReadString(row["PharmaCompany"]),
                PharmaForm = ReadString(row["PharmaForm"]),
                PharmaCategory = ReadString(row["PharmaCategory"]),
                StorageConditions = ReadString(row["StorageConditions"]),
                Notes = ReadString(row["Notes"]),
                PrescriptionRequired = ReadBool(row["PrescriptionRequired"]),
                ControlledDrug = ReadBool(row["ControlledDrug"]),
                ColdStorage = ReadBool(row["ColdStorage"]),
                DefaultExpiryAlertDays = Math.Max(0, ReadInt(row["DefaultExpiryAlertDays"])),
            };
        }

        public static void Save(DatabaseAccess db, ItemPharmacyProfile profile)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // An item with ID 0 or less is rejected before the try block, so this exception is
            // thrown without being logged.
            if (profile.ItemID <= 0)
            {
                throw new InvalidOperationException("لا يمكن حفظ ملف الصنف الصيدلاني قبل حفظ بيانات الصنف الأساسية.");
            }

            try
            {
                // An empty profile removes any existing row instead of storing one that holds only
                // defaults.
                if (!profile.HasAnyValue())
                {
                    Delete(db, profile.ItemID);
                    return;
                }

                // One statement both inserts a new profile row and overwrites an existing one.
                db.RunSql(BuildUpsertSql(), BuildParameters(profile));
            }
            catch (Exception ex)
            {
                // Any failure inside the try block, including one from Delete, is logged under the
                // Inventory category and then rethrown unchanged.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    nameof(ItemPharmacyProfileService) + ".Save",
                    null,
                    nameof(ItemPharmacyProfile),
                    "حفظ ملف الصنف الصيدلاني",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                throw;
            }
        }

        public static void Delete(DatabaseAccess db, int itemId)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            // Non-positive IDs are ignored quietly here, whereas Save throws for them.
            if (itemId <= 0)
            {
                return;
            }

            db.RunSql(
                "DELETE FROM items_pharma_profile_items WHERE ItemID = @ItemID",
                new[] { new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = itemId } });
        }

        /// <summary>
        /// Loads the profile only when db is non-null and the ID is positive; otherwise it resolves
        /// with a null profile, which can still give type-based expiry and batch tracking.
        /// </summary>
        public static ItemPharmacyBehavior ResolveBehavior(DatabaseAccess db, int itemId, int itemType)
        {
            ItemPharmacyProfile profile = null;
            if (db != null && itemId > 0)
            {
                profile = Load(db, itemId);
            }

            return ResolveBehavior(profile, itemId, itemType);
        }

        /// <summary>
        /// Each field comes from its own rule. For example, a null profile with an expiry-tracked
        /// type gives IsPharmacyItem false but RequiresBatchTracking and RequiresExpiryTracking
        /// true.
        /// </summary>
        public static ItemPharmacyBehavior ResolveBehavior(ItemPharmacyProfile profile, int itemId, int itemType)
        {
            return new ItemPharmacyBehavior
            {
                ItemID = itemId,
                ItemType = itemType,
                Profile = profile,
                IsPharmacyItem = IsPharmacyItem(profile, itemType),
                RequiresBatchTracking = RequiresBatchTracking(profile, itemType),
                RequiresExpiryTracking = RequiresExpiryTracking(profile, itemType),
                RequiresPrescription = RequiresPrescription(profile),
                IsControlledDrug = IsControlledDrug(profile),
                IsColdStorage = IsColdStorage(profile),
            };
        }

        /// <summary>
        /// Each db-based overload runs its own Load, so reading several flags this way queries the
        /// table once per flag, while resolving a behavior once reads it once.
        /// </summary>
        public static bool IsPharmacyItem(DatabaseAccess db, int itemId, int itemType)
        {
            return ResolveBehavior(db, itemId, itemType).IsPharmacyItem;
        }

        public static bool IsPharmacyItem(ItemPharmacyProfile profile, int itemType)
        {
            // An item counts as a pharmacy item only when a profile exists and HasAnyValue is
            // true.
            return profile != null && profile.HasAnyValue();
        }

        public static bool RequiresBatchTracking(DatabaseAccess db, int itemId, int itemType)
        {
            return ResolveBehavior(db, itemId, itemType).RequiresBatchTracking;
        }

        public static bool RequiresBatchTracking(ItemPharmacyProfile profile, int itemType)
        {
            // Batch tracking follows expiry tracking exactly, so for a given item type both are
            // true or both are false.
            return RequiresExpiryTracking(profile, itemType);
        }

        public static bool RequiresExpiryTracking(DatabaseAccess db, int itemId, int itemType)
        {
            return ResolveBehavior(db, itemId, itemType).RequiresExpiryTracking;
        }

        public static bool RequiresExpiryTracking(ItemPharmacyProfile profile, int itemType)
        {
            // The result comes from Item.IsExpiryTrackedItemType for the type, with or without a
            // profile.
            return Item.IsExpiryTrackedItemType(itemType);
        }

        public static bool RequiresPrescription(DatabaseAccess db, int itemId)
        {
            // A null db or a non-positive ID skips the query and gives false.
            ItemPharmacyProfile profile = db == null || itemId <= 0 ? null : Load(db, itemId);
            return RequiresPrescription(profile);
        }

        public static bool RequiresPrescription(ItemPharmacyProfile profile)
        {
            return profile != null && profile.PrescriptionRequired;
        }

        public static bool IsControlledDrug(DatabaseAccess db, int itemId)
        {
            ItemPharmacyProfile profile = db == null || itemId <= 0 ? null : Load(db, itemId);
            return IsControlledDrug(profile);
        }

        public static bool IsControlledDrug(ItemPharmacyProfile profile)
        {
            return profile != null && profile.ControlledDrug;
        }

        public static bool IsColdStorage(DatabaseAccess db, int itemId)
        {
            ItemPharmacyProfile profile = db == null || itemId <= 0 ? null : Load(db, itemId);
            return IsColdStorage(profile);
        }

        public static bool IsColdStorage(ItemPharmacyProfile profile)
        {
            return profile != null && profile.ColdStorage;
        }

        private static bool HasColumn(DatabaseAccess db, string columnName)
        {
            return MelroliaSchemaProbeCache.ColumnExists(db, "items_pharma_profile_items", columnName);
        }

        /// <summary>
        /// The names and order here define the column list: BuildUpsertSql derives its columns from
        /// these names, so a field added here joins both the INSERT and the UPDATE parts. Text
        /// fields pass through NullIfEmpty, and flags are sent as 1 or 0.
        /// </summary>
        private static MySqlParameter[] BuildParameters(ItemPharmacyProfile profile)
        {
            return new[]
            {
                new MySqlParameter("@ItemID", MySqlDbType.Int32) { Value = profile.ItemID },
                new MySqlParameter("@IsEnabled", MySqlDbType.Byte) { Value = profile.IsEnabled ? 1 : 0 },
                new MySqlParameter("@ScientificName", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.ScientificName) },
                new MySqlParameter("@ActiveIngredient", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.ActiveIngredient) },
                new MySqlParameter("@Concentration", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.Concentration) },
                new MySqlParameter("@Alternatives", MySqlDbType.Text) { Value = NullIfEmpty(profile.Alternatives) },
                new MySqlParameter("@Dosage", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.Dosage) },
                new MySqlParameter("@Manufacturer", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.Manufacturer) },
                new MySqlParameter("@PharmaCompany", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.PharmaCompany) },
                new MySqlParameter("@PharmaForm", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.PharmaForm) },
                new MySqlParameter("@PharmaCategory", MySqlDbType.VarChar) { Value = NullIfEmpty(profile.PharmaCategory) },
                new MySqlParameter("@StorageConditions", MySqlDbType.Text) { Value = NullIfEmpty(profile.StorageConditions) },
                new MySqlParameter("@Notes", MySqlDbType.Text) { Value = NullIfEmpty(profile.Notes) },
                new MySqlParameter("@PrescriptionRequired", MySqlDbType.Byte) { Value = profile.PrescriptionRequired ? 1 : 0 },
                new MySqlParameter("@ControlledDrug", MySqlDbType.Byte) { Value = profile.ControlledDrug ? 1 : 0 },
                new MySqlParameter("@ColdStorage", MySqlDbType.Byte) { Value = profile.ColdStorage ? 1 : 0 },
                new MySqlParameter("@DefaultExpiryAlertDays", MySqlDbType.Int32) { Value = profile.DefaultExpiryAlertDays <= 0 ? 30 : profile.DefaultExpiryAlertDays },
            };
        }

        /// <summary>
        /// Inserts the item's profile row, or updates it when the item already has one, over the
        /// columns BuildParameters sends (one row per ItemID).
        /// </summary>
        private static string BuildUpsertSql()
        {
            // A throwaway default profile is built only to read the parameter names, with '@'
            // stripped; for example, '@ItemID' becomes 'ItemID'.
            string[] cols = BuildParameters(new ItemPharmacyProfile()).Select(p => p.ParameterName.TrimStart('@')).ToArray();
            // Produces 'INSERT INTO items_pharma_profile_items (ItemID, IsEnabled, ...) VALUES
            // (@ItemID, @IsEnabled, ...) ON DUPLICATE KEY UPDATE IsEnabled = VALUES(IsEnabled),
            // ...'. ItemID is kept out of the update list because rows are matched on it.
            return "INSERT INTO items_pharma_profile_items (" + string.Join(", ", cols) + ") VALUES ("
                + string.Join(", ", cols.Select(c => "@" + c)) + ") ON DUPLICATE KEY UPDATE "
                + string.Join(", ", cols.Where(c => c != "ItemID").Select(c => c + " = VALUES(" + c + ")"));
        }

        /// <summary>
        /// Null or whitespace-only text is stored as NULL and other text is trimmed; for example, '
        /// 500mg ' is saved as '500mg'.
        /// </summary>
        private static object NullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        private static string ReadString(object value)
        {
            // NULL columns read back as empty strings, so text saved as NULL returns as '' after a
            // round trip.
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        private static int ReadInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            int parsed;
            // The value's text is parsed, so anything that is not an integer string gives 0; for
            // example, 45 yields 45 and 'abc' yields 0.
            return int.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }

        private static bool ReadBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            // Values of bool or small integer types are unboxed directly, with nonzero meaning
            // true.
            if (value is bool)
            {
                return (bool)value;
            }

            if (value is byte)
            {
                return (byte)value != 0;
            }

            if (value is sbyte)
            {
                return (sbyte)value != 0;
            }

            if (value is short)
            {
                return (short)value != 0;
            }

            if (value is int)
            {
                return (int)value != 0;
            }

            // Any other type is compared as text, where only '1' or a case-insensitive 'true'
            // counts; so a long holding 1 is true and 'yes' is false.
            string text = Convert.ToString(value);
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
