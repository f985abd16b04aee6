/*
 * Answers schema questions about the database behind a DatabaseAccess, keyed by its
 * ConnectionCacheKey. Get caches boolean probes supplied by callers, stored by name. The existence
 * checks instead read a SchemaSnapshot that LoadSchemaSnapshot fills from three queries on first
 * use and then keeps. InvalidateSnapshot drops both kinds of entry for one key, and nothing else
 * removes them, so a schema change is not seen until it is called.
 */
global using DaqiqSchemaProbeCache = RalveDor.Classes.MelroliaSchemaProbeCache;
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Classes
{

    /// <summary>
    /// Read-only schema probes, cached per connection until <see cref="InvalidateSnapshot"/> is called.
    /// </summary>
    public static class MelroliaSchemaProbeCache
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Maps a connection key to its probe results; outer keys compare exactly, while probe
        /// names compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, bool>> Map
            = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);

        private static readonly object SnapshotSync = new object();
        private static readonly Dictionary<string, SchemaSnapshot> Snapshots
            = new Dictionary<string, SchemaSnapshot>(StringComparer.Ordinal);

        /// <summary>
        /// Column, nullable and index entries are a table and a name joined by the UiStrings.El()
        /// separator, while foreign keys hold the bare constraint name. All of them compare
        /// case-insensitively.
        /// </summary>
        private sealed class SchemaSnapshot
        {
            public readonly HashSet<string> Tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Nullable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Indexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> ForeignKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static bool Get(DatabaseAccess db, string probeName, Func<bool> probe)
        {
            if (db == null || probe == null)
                throw new ArgumentNullException(db == null ? UiStrings.bPK() : UiStrings.csa());

            // A null key is folded into the empty string, so all such instances share one entry.
            string key = db.ConnectionCacheKey ?? string.Empty;

            lock (Sync)
            {
                if (Map.TryGetValue(key, out var inner) && inner.TryGetValue(probeName, out var v))
                    return v;
            }

            // The probe runs outside the lock, so two callers may both run it for the same name. A
            // probe that throws caches nothing.
            bool computed = probe();

            lock (Sync)
            {
                if (!Map.TryGetValue(key, out var inner))
                {
                    inner = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    Map[key] = inner;
                }
                inner[probeName] = computed;
            }

            return computed;
        }

        private static string TryParseSchemaFromCacheKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            // Takes the trimmed text after the last slash: "a/b" gives "b", while a key with no
            // slash, or one ending in a slash, gives empty.
            int slash = key.LastIndexOf('/');
            return slash < 0 || slash == key.Length - 1
                ? string.Empty
                : key.Substring(slash + 1).Trim();
        }

        private static SchemaSnapshot LoadSchemaSnapshot(DatabaseAccess db)
        {
            string key = db.ConnectionCacheKey;
            lock (SnapshotSync)
            {
                if (Snapshots.TryGetValue(key, out var ready))
                    return ready;
            }

            string schemaName = TryParseSchemaFromCacheKey(key);
            // The parsed name only gates the load and appears in the error message; the queries
            // below run with no parameters.
            if (string.IsNullOrEmpty(schemaName))
                throw new InvalidOperationException(UiStrings.csB());

            var snapshot = new SchemaSnapshot();

            DataTable columns = db.GetData(UiStrings.csb(), null);

            foreach (DataRow row in columns.Rows)
            {
                string table = Convert.ToString(row[UiStrings.bOp()]);
                string column = Convert.ToString(row[UiStrings.csC()]);
                snapshot.Tables.Add(table);
                snapshot.Columns.Add(table + UiStrings.El() + column);
                if (string.Equals(Convert.ToString(row[UiStrings.csc()]), UiStrings.csD(), StringComparison.OrdinalIgnoreCase))
                    snapshot.Nullable.Add(table + UiStrings.El() + column);
            }

            DataTable indexes = db.GetData(UiStrings.csd(), null);

            foreach (DataRow row in indexes.Rows)
            {
                snapshot.Indexes.Add(
                    Convert.ToString(row[UiStrings.bOp()]) + UiStrings.El() +
                    Convert.ToString(row[UiStrings.csE()]));
            }

            DataTable foreignKeys = db.GetData(UiStrings.cse(), null);

            foreach (DataRow row in foreignKeys.Rows)
                snapshot.ForeignKeys.Add(Convert.ToString(row[UiStrings.csF()]));

            // A snapshot with no tables is not cached, so the next call queries again.
            if (snapshot.Tables.Count == 0)
                throw new InvalidOperationException(UiStrings.csf() + schemaName + UiStrings.csG());

            // The snapshot is loaded outside the lock, so concurrent first calls may each query;
            // whichever is stored last wins.
            lock (SnapshotSync)
                Snapshots[key] = snapshot;

            return snapshot;
        }

        public static void InvalidateSnapshot(DatabaseAccess db)
        {
            if (db == null)
                return;

            string key = db.ConnectionCacheKey ?? string.Empty;
            lock (SnapshotSync)
                Snapshots.Remove(key);
            // Both caches for the key are cleared, so the next Get reruns each probe and the next
            // check reloads the snapshot.
            lock (Sync)
                Map.Remove(key);
        }

        public static bool TableExists(DatabaseAccess db, string tableName)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName))
                return false;
            // Names are trimmed before lookup, and the sets ignore case, so " Orders" and "orders"
            // match the same entry.
            return LoadSchemaSnapshot(db).Tables.Contains(tableName.Trim());
        }

        public static bool ColumnExists(DatabaseAccess db, string tableName, string columnName)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
                return false;
            return LoadSchemaSnapshot(db).Columns.Contains(tableName.Trim() + UiStrings.El() + columnName.Trim());
        }

        /// <summary>
        /// Returns false both when the column exists but is not nullable and when it does not exist
        /// at all.
        /// </summary>
        public static bool ColumnAllowsNull(DatabaseAccess db, string tableName, string columnName)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
                return false;
            return LoadSchemaSnapshot(db).Nullable.Contains(tableName.Trim() + UiStrings.El() + columnName.Trim());
        }

        public static bool IndexExists(DatabaseAccess db, string tableName, string indexName)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(indexName))
                return false;
            return LoadSchemaSnapshot(db).Indexes.Contains(tableName.Trim() + UiStrings.El() + indexName.Trim());
        }

        /// <summary>
        /// Matches the constraint name alone; it is not qualified by table.
        /// </summary>
        public static bool ForeignKeyExists(DatabaseAccess db, string constraintName)
        {
            if (db == null || string.IsNullOrWhiteSpace(constraintName))
                return false;
            return LoadSchemaSnapshot(db).ForeignKeys.Contains(constraintName.Trim());
        }

        /// <summary>
        /// Returns a new set, which is empty for a null db or a blank name. It scans every stored
        /// column and strips the table prefix, so the caller owns the result.
        /// </summary>
        public static HashSet<string> GetTableColumns(DatabaseAccess db, string tableName)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (db == null || string.IsNullOrWhiteSpace(tableName))
                return set;

            string prefix = tableName.Trim() + UiStrings.El();
            foreach (string column in LoadSchemaSnapshot(db).Columns)
            {
                if (column.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    set.Add(column.Substring(prefix.Length));
            }

            return set;
        }
    }

}
