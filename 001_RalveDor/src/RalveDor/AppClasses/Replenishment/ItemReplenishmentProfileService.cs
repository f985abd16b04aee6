/*
 * Reads and writes the replenishment planning columns kept on each item_units row, and lists the
 * supplier accounts the editing grid offers. Every method goes through the one DatabaseAccess in
 * _db, and no other state is kept between calls. GetProfiles and ConfiguredCount share the same
 * test for a configured row. SaveProfile writes every column of one row, BulkUpdate writes one
 * aliased column on many rows, and ResetToDefaults clears them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Persistence for the per-item replenishment planning profile stored on
    /// <c>item_units</c>: supplier, lead times, safety / coverage days, order
    /// bounds, preferred mode and the exclusion flag.
    /// </summary>
    public class ItemReplenishmentProfileService
    {
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Whitelisted field aliases accepted by <see cref="BulkUpdate"/>.
        /// </summary>
        public const string FieldSupplier = "SupplierAccID";
        public const string FieldLeadSea = "LeadTimeDaysSea";
        public const string FieldLeadAir = "LeadTimeDaysAir";
        public const string FieldLeadLand = "LeadTimeDaysLand";
        public const string FieldSafety = "SafetyDays";
        public const string FieldCoverage = "CoverageDays";
        public const string FieldMinOrder = "MinOrderQty";
        public const string FieldMultiple = "OrderMultiple";
        public const string FieldMode = "PreferredMode";
        public const string FieldExcluded = "IsExcluded";

        /// <summary>
        /// Translates a field alias to its mapped name; an unknown alias comes back
        /// unchanged and a null alias as an empty string.
        /// </summary>
        public static string FieldName(string field) =>
            FieldNames.TryGetValue(field ?? string.Empty, out var n) ? n : field ?? string.Empty;

        /// <summary>
        /// Keyed by alias with ordinal, case-sensitive comparison, so "safetydays" is not a known
        /// field. Its keys are the only aliases BulkUpdate accepts. Its values are display text,
        /// read once from Localization2.UiStrings when the type is initialized, and are what
        /// FieldName and BulkUpdate's message show.
        /// </summary>
        private static readonly Dictionary<string, string> FieldNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [FieldSupplier] = "SupplierID",
            [FieldLeadSea] = Localization2.UiStrings.LeadTimeSeaFieldText(),
            [FieldLeadAir] = Localization2.UiStrings.LeadTimeAirFieldText(),
            [FieldLeadLand] = Localization2.UiStrings.LeadTimeLandFieldText(),
            [FieldSafety] = Localization2.UiStrings.SafetyDaysFieldText(),
            [FieldCoverage] = Localization2.UiStrings.CoverageDaysFieldText(),
            [FieldMinOrder] = Localization2.UiStrings.MinOrderQtyFieldText(),
            [FieldMultiple] = Localization2.UiStrings.OrderMultipleFieldText(),
            [FieldMode] = Localization2.UiStrings.PreferredModeFieldText(),
            [FieldExcluded] = Localization2.UiStrings.ExcludedFieldText()
        };

        /// <summary>
        /// Editable fields that the grid wires for bulk update.
        /// </summary>
        public static string[] BulkFields() => new[]
        {
            FieldSupplier, FieldLeadSea, FieldLeadAir, FieldLeadLand,
            FieldSafety, FieldCoverage, FieldMinOrder, FieldMultiple,
            FieldMode, FieldExcluded
        };

        /// <summary>
        /// True for fields whose value is a <c>decimal</c>.
        /// </summary>
        public static bool IsDecimalField(string field) =>
            field == FieldMinOrder || field == FieldMultiple;

        /// <summary>
        /// True only for the IsExcluded alias, the one column SaveProfile writes as the integer 1
        /// or 0 from a bool.
        /// </summary>
        public static bool IsFlagField(string field) => field == FieldExcluded;

        /// <summary>
        /// Returns one <see cref="DataRow"/> per <c>item_units</c> row, joined to its
        /// item header for the name and to the supplier account.
        /// </summary>
        /// <param name="search">Substring search across ItemHeaderName (and ItemHeaderCode).</param>
        /// <param name="supplierAccId">When &gt; 0, restrict to items whose profile supplier matches; 0 = no restriction.</param>
        /// <param name="onlyConfigured">When true, only return rows that have at least one configured field.</param>
        public DataTable GetProfiles(string search, int supplierAccId, bool onlyConfigured, int maxRows = 5000)
        {
            var dt = new DataTable();
            var parameters = new List<MySqlParameter>();
            // Seeded with the always-true 1=1 so each optional filter below can be appended with a
            // leading AND whether or not an earlier one was added.
            var where = new StringBuilder("1=1");

            if (!string.IsNullOrWhiteSpace(search))
            {
                where.Append(" AND (ih.ItemHeaderName LIKE @src OR ih.ItemHeaderCode LIKE @src)");
                // The same @src value serves both LIKE tests; the input is trimmed and wrapped in
                // wildcards, so " bolt " becomes %bolt%, and a % or _ typed by the user keeps its
                // LIKE meaning.
                parameters.Add(new MySqlParameter("@src", "%" + search.Trim() + "%"));
            }

            if (supplierAccId > 0)
            {
                where.Append(" AND iu.SupplierID = @supplierAccId");
                parameters.Add(new MySqlParameter("@supplierAccId", supplierAccId));
            }

            // A row counts as configured when any nullable planning column is set, an order bound
            // is above 0, PreferredMode is non-zero or IsExcluded is 1, so the zero bounds
            // ResetToDefaults writes read as unset; ConfiguredCount repeats this predicate and
            // must change with it.
            if (onlyConfigured)
            {
                where.Append(
                    " AND (iu.SupplierID IS NOT NULL" +
                    " OR iu.LeadTimeDaysSea IS NOT NULL OR iu.LeadTimeDaysAir IS NOT NULL OR iu.LeadTimeDaysLand IS NOT NULL" +
                    " OR iu.SafetyDays IS NOT NULL OR iu.CoverageDays IS NOT NULL" +
                    " OR (iu.MinOrderQty IS NOT NULL AND iu.MinOrderQty > 0)" +
                    " OR (iu.OrderMultiple IS NOT NULL AND iu.OrderMultiple > 0)" +
                    " OR (iu.PreferredMode IS NOT NULL AND iu.PreferredMode <> 0)" +
                    " OR IFNULL(iu.IsExcluded,0)=1)");
            }

            // The inner join to items drops units with no item header, while the left joins give a
            // null UomName or an empty SupplierName when the unit or supplier is missing. LIMIT
            // takes maxRows, or 5000 when maxRows is 0 or negative, concatenated as an integer
            // rather than bound.
            string sql =
                "SELECT iu.ID AS ItemUnitID," +
                "       iu.ItemHeaderID," +
                "       ih.ItemHeaderName," +
                "       COALESCE(ih.ItemHeaderCode,'') AS ItemHeaderCode," +
                "       uom.unit_name AS UomName," +
                "       iu.UnitPositionNo," +
                "       iu.SupplierID AS SupplierAccID," +
                "       COALESCE(a.acc_name, '') AS SupplierName," +
                "       iu.LeadTimeDaysSea," +
                "       iu.LeadTimeDaysAir," +
                "       iu.LeadTimeDaysLand," +
                "       iu.SafetyDays," +
                "       iu.CoverageDays," +
                "       iu.MinOrderQty," +
                "       iu.OrderMultiple," +
                "       iu.PreferredMode," +
                "       IFNULL(iu.IsExcluded,0) AS IsExcluded," +
                "       iu.ReplenishmentNotes AS Notes " +
                "FROM item_units iu " +
                "JOIN items ih ON ih.ItemHeaderID=iu.ItemHeaderID " +
                "LEFT JOIN unit_of_measures uom ON uom.ID=iu.UnitOfMeasureID " +
                "LEFT JOIN accounts a ON a.ID=iu.SupplierID " +
                "WHERE " + where + " " +
                "ORDER BY ih.ItemHeaderName, iu.UnitPositionNo " +
                "LIMIT " + (maxRows > 0 ? maxRows : 5000).ToString() + " ";

            _db.GetData(sql, parameters.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// Count of <c>item_units</c> rows with at least one configured field.
        /// </summary>
        public int ConfiguredCount()
        {
            // Counts across the whole table with no search or supplier filter, using the same
            // configured test as GetProfiles' onlyConfigured branch; a null or DBNull scalar reads
            // as 0.
            object o = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM item_units WHERE" +
                " SupplierID IS NOT NULL" +
                " OR LeadTimeDaysSea IS NOT NULL OR LeadTimeDaysAir IS NOT NULL OR LeadTimeDaysLand IS NOT NULL" +
                " OR SafetyDays IS NOT NULL OR CoverageDays IS NOT NULL" +
                " OR (MinOrderQty IS NOT NULL AND MinOrderQty > 0)" +
                " OR (OrderMultiple IS NOT NULL AND OrderMultiple > 0)" +
                " OR (PreferredMode IS NOT NULL AND PreferredMode <> 0)" +
                " OR IFNULL(IsExcluded,0)=1", null);
            return (o != null && o != DBNull.Value) ? Convert.ToInt32(o) : 0;
        }

        /// <summary>
        /// Supplier accounts for the grid's SupplierAccID drop-down, sorted by name.
        /// </summary>
        public DataTable GetSupplierOptions()
        {
            var dt = new DataTable();
            // Offers only leaf accounts (is_group=0) of type Suppliers that are not disabled, a
            // null is_disabled reading as enabled, further narrowed by VisibilityFilter.
            _db.GetData(
                "SELECT a.ID AS Value, a.acc_name AS Display " +
                "FROM accounts a " +
                "WHERE a.acc_type='Suppliers' " +
                "  AND a.is_group=0 AND IFNULL(a.is_disabled,0)=0" +
                VisibilityFilter() +
                " ORDER BY a.acc_name", null, dt);
            return dt;
        }

        /// <summary>
        /// Chart-of-accounts visibility clause for supplier accounts; empty when no
        /// clause applies or the lookup fails.
        /// </summary>
        private static string VisibilityFilter()
        {
            // Any exception from the chart lookup yields an empty string, so the supplier list is
            // then filtered only by type, group and disabled flags instead of failing.
            try
            {
                // A non-blank clause is wrapped as " AND (...)" so it appends directly after the
                // preceding condition in GetSupplierOptions.
                var clause = ChartFamilyService.SqlVisibilityClause("suppliers");
                return string.IsNullOrWhiteSpace(clause) || clause == ""
                    ? ""
                    : " AND (" + clause + ")";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Distinct suppliers currently referenced by at least one
        /// <c>item_units.SupplierID</c>.
        /// </summary>
        public DataTable GetProfileSuppliers()
        {
            var dt = new DataTable();
            // Lists each account once however many units reference it; accounts with is_disabled
            // set are left out, while account type, group flag and visibility are not checked
            // here.
            _db.GetData(
                "SELECT DISTINCT a.ID AS Value, a.acc_name AS Display " +
                "FROM item_units iu JOIN accounts a ON a.ID=iu.SupplierID " +
                "WHERE IFNULL(a.is_disabled,0)=0 " +
                "ORDER BY a.acc_name", null, dt);
            return dt;
        }

        /// <summary>
        /// Writes a full profile row in one parameterized statement. Null inputs are
        /// stored as SQL NULL; negative order bounds are stored as 0.
        /// </summary>
        public void SaveProfile(
            int itemUnitId,
            int? supplierAccId,
            int? leadSea,
            int? leadAir,
            int? leadLand,
            int? safetyDays,
            int? coverageDays,
            decimal minOrderQty,
            decimal orderMultiple,
            int? preferredMode,
            bool isExcluded,
            string notes,
            int userId)
        {
            // A zero or negative id throws ArgumentException before any SQL runs.
            if (itemUnitId <= 0) throw new ArgumentException("ItemUnitID must be > 0.", nameof(itemUnitId));
            // Overwrites every planning column at once, so a caller editing one field must pass
            // the current values for the rest. Order bounds are clamped, e.g. minOrderQty -5 is
            // stored as 0, and null ints or notes become SQL NULL. ReplenishmentLastUpdate comes
            // from the server clock via NOW(); an ID that matches no row updates nothing and is
            // not checked for.
            _db.RunSql(
                "UPDATE item_units SET" +
                " SupplierID=@supplierAccId," +
                " LeadTimeDaysSea=@leadSea,LeadTimeDaysAir=@leadAir,LeadTimeDaysLand=@leadLand," +
                " SafetyDays=@safety,CoverageDays=@coverage," +
                " MinOrderQty=@minOrder,OrderMultiple=@multiple," +
                " PreferredMode=@mode," +
                " IsExcluded=@excluded," +
                " ReplenishmentNotes=@notes," +
                " ReplenishmentLastUpdate=NOW()," +
                " ReplenishmentUpdatedBy=@user " +
                "WHERE ID=@id",
                new[]
                {
                    new MySqlParameter("@id", itemUnitId),
                    NullableParameter("@supplierAccId", supplierAccId),
                    NullableParameter("@leadSea", leadSea),
                    NullableParameter("@leadAir", leadAir),
                    NullableParameter("@leadLand", leadLand),
                    NullableParameter("@safety", safetyDays),
                    NullableParameter("@coverage", coverageDays),
                    new MySqlParameter("@minOrder", minOrderQty < 0m ? 0m : minOrderQty),
                    new MySqlParameter("@multiple", orderMultiple < 0m ? 0m : orderMultiple),
                    NullableParameter("@mode", preferredMode),
                    new MySqlParameter("@excluded", isExcluded ? 1 : 0),
                    new MySqlParameter("@notes", (object)notes ?? DBNull.Value),
                    new MySqlParameter("@user", userId)
                });
        }

        /// <summary>
        /// Result of a <see cref="BulkUpdate"/>: rows written and a message for the user.
        /// </summary>
        public sealed class BulkResult
        {
            /// <summary>
            /// Set to the number of valid ids submitted; it stays 0 on every early return.
            /// </summary>
            public int Affected;
            public string Message = string.Empty;
        }

        /// <summary>
        /// Sets one whitelisted field on the given item units in a single statement:
        /// <c>UPDATE item_units iu SET iu.field = @val WHERE iu.ID IN (...)</c>.
        /// </summary>
        public BulkResult BulkUpdate(string field, object value, IList<int> itemUnitIds, int userId)
        {
            var r = new BulkResult();
            if (itemUnitIds == null || itemUnitIds.Count == 0)
            {
                r.Message = "0 rows selected.";
                return r;
            }
            // The alias must be a FieldNames key; this check limits field, which is concatenated
            // into the SQL as a column name, to the ten known aliases. A null field is looked up
            // as the empty string and rejected.
            if (!FieldNames.ContainsKey(field ?? string.Empty))
            {
                r.Message = "Unknown field.";
                return r;
            }
            var ids = new List<string>(itemUnitIds.Count);
            // Non-positive ids are dropped and the rest are written with invariant culture, so the
            // IN list holds plain digits, e.g. [12, 0, -3, 7] becomes "12,7".
            foreach (var id in itemUnitIds) if (id > 0) ids.Add(id.ToString(CultureInfo.InvariantCulture));
            if (ids.Count == 0) { r.Message = "0 valid rows selected."; return r; }

            var idsCsv = string.Join(",", ids.ToArray());
            object sqlValue = value ?? DBNull.Value;
            // Every other alias already equals its column name, so only the supplier alias needs
            // translating; a null value is bound as DBNull and clears the column.
            var column = field == FieldSupplier ? "SupplierID" : field;
            // The second WHERE clause writes only rows whose value changes, handling NULL on
            // either side: current NULL and @val 5 give NULL <> 5 = NULL but (1) <> (0) is true,
            // so the row updates; current 5 and @val 5 are false on both sides, so the row and its
            // ReplenishmentLastUpdate stay untouched.
            _db.RunSql(
                "UPDATE item_units iu " +
                "SET iu." + column + "=@val, iu.ReplenishmentLastUpdate=NOW(), iu.ReplenishmentUpdatedBy=@user " +
                "WHERE iu.ID IN (" + idsCsv + ") " +
                "  AND (iu." + column + " <> @val OR (iu." + column + " IS NULL) <> (@val IS NULL))",
                new[] { new MySqlParameter("@val", sqlValue), new MySqlParameter("@user", userId) });

            // Reports the count of valid ids submitted, not the number of rows the statement
            // changed, since RunSql's result is not read here.
            r.Affected = ids.Count;
            // For example, FieldSafety with three ids and a null value gives "Set <safety display
            // text> on 3 row(s) → cleared (auto)."
            r.Message = "Set " + FieldName(field) + " on " + ids.Count.ToString() + " row(s)" +
                        (value == null ? " → cleared (auto)." : string.Empty);
            return r;
        }

        /// <summary>Convenience: reset the selected rows back to the "auto/none" defaults.</summary>
        public int ResetToDefaults(IList<int> itemUnitIds)
        {
            if (itemUnitIds == null || itemUnitIds.Count == 0) return 0;
            var ids = new List<string>(itemUnitIds.Count);
            foreach (var id in itemUnitIds) if (id > 0) ids.Add(id.ToString(CultureInfo.InvariantCulture));
            if (ids.Count == 0) return 0;
            // Nullable planning columns and notes go to NULL while MinOrderQty and OrderMultiple
            // go to 0, which the configured tests treat as unset. ReplenishmentUpdatedBy is not
            // written, and the return is the count of ids submitted, not of rows changed.
            _db.RunSql(
                "UPDATE item_units SET" +
                " SupplierID=NULL,LeadTimeDaysSea=NULL,LeadTimeDaysAir=NULL,LeadTimeDaysLand=NULL," +
                " SafetyDays=NULL,CoverageDays=NULL,MinOrderQty=0,OrderMultiple=0," +
                " PreferredMode=NULL,IsExcluded=0,ReplenishmentNotes=NULL," +
                " ReplenishmentLastUpdate=NOW() " +
                "WHERE ID IN (" + string.Join(",", ids.ToArray()) + ")", null);
            return ids.Count;
        }

        /// <summary>
        /// Boxes a present value and maps an absent one to DBNull so the column is written as SQL
        /// NULL.
        /// </summary>
        private static MySqlParameter NullableParameter(string name, int? value)
            => new MySqlParameter(name, value.HasValue ? (object)value.Value : DBNull.Value);

    }
}
