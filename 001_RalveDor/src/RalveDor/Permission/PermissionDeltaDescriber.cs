/*
 * Compares two permission tables row by row, both keyed by normalized form name, and returns a
 * short Arabic summary. The summary counts grants, revocations and the number of screens that
 * changed. Index builds each lookup, and ReadFlag decides whether each flag column is set.
 * Describe walks every flag column of every screen in the after table, then checks screens that
 * exist only in the before table, and counts each set flag there as revoked. Returns Undetermined
 * when no flag columns are given, and NoChange when nothing differs.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace RalveDor.Permission
{
    /// <summary>
    /// يصف الفرق بين مصفوفة الصلاحيات قبل الحفظ وبعده: عدد المنح والسحب
    /// وعدد الشاشات التي تغيّرت.
    /// </summary>
    public static class PermissionDeltaDescriber
    {
        public const string NoChange = "حُفظت بلا تغيير فعلي";
        public const string Undetermined = "تعذّر حساب الفرق";

        /// <summary>
        /// يصف الفرق. أسماء الشاشات تُقارن بعد تطبيعها بالدالة الممرَّرة
        /// (مثل <see cref="RalveDor.Permission.AppFormsCatalog.NormalizeKey"/>).
        /// </summary>
        public static string Describe(DataTable before, DataTable after,
            IEnumerable<string> flagColumns, Func<string, string> normalizeKey)
        {
            if (flagColumns == null) return Undetermined;
            var cols = new List<string>(flagColumns);
            if (cols.Count == 0) return Undetermined;

            // Either table may be null or lack form_name; Index then yields an empty map, so every
            // row on the other side counts as changed.
            var b = Index(before, normalizeKey);
            var a = Index(after, normalizeKey);

            int granted = 0, revoked = 0;
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in a)
            {
                bool hadBefore = b.TryGetValue(kv.Key, out DataRow beforeRow);
                foreach (var col in cols)
                {
                    // `was` holds the after-table value and `now` the before-table value, so a
                    // flag set after but not before counts as a grant.
                    bool was = ReadFlag(kv.Value, col);
                    bool now = hadBefore && ReadFlag(beforeRow, col);
                    if (was == now) continue;
                    if (was) granted++; else revoked++;
                    changed.Add(kv.Key);
                }
            }
            foreach (var kv in b)
            {
                // Screens present in both tables were already counted in the first loop.
                if (a.ContainsKey(kv.Key)) continue;
                // صف حُذف كلياً: ربما كان فيه سماح فعال ضاع بحذف الصف.
                foreach (var col in cols)
                {
                    if (!ReadFlag(kv.Value, col)) continue;
                    revoked++;
                    changed.Add(kv.Key);
                }
            }

            if (granted == 0 && revoked == 0) return NoChange;
            // Example: before has X with View=1, Add=0 plus Y with View=1; after has only X with
            // View=1, Add=1. That gives granted 1 (X.Add), revoked 1 (Y.View), and 2 changed
            // screens.
            return $"تم منح {granted} وسحب {revoked} على {changed.Count}";
        }

        static Dictionary<string, DataRow> Index(DataTable t, Func<string, string> normalizeKey)
        {
            var map = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            if (t == null || !t.Columns.Contains("form_name")) return map;
            foreach (DataRow row in t.Rows)
            {
                object raw = row["form_name"];
                string key = raw == null || raw == DBNull.Value ? string.Empty : Convert.ToString(raw);
                string norm = normalizeKey == null ? key : normalizeKey(key);
                if (string.IsNullOrWhiteSpace(norm)) continue;
                // When two rows normalize to the same key, the first row wins and later duplicates
                // are ignored.
                if (!map.ContainsKey(norm)) map[norm] = row;
            }
            return map;
        }

        public static bool ReadFlag(DataRow row, string column)
        {
            if (row == null || string.IsNullOrWhiteSpace(column)) return false;
            if (!row.Table.Columns.Contains(column)) return false;
            object v = row[column];
            if (v == null || v == DBNull.Value) return false;
            if (v is bool b) return b;
            // Binary flags, such as BIT columns, count as set when any byte is non-zero.
            if (v is byte[] bytes)
            {
                for (int i = 0; i < bytes.Length; i++)
                    if (bytes[i] != 0) return true;
                return false;
            }
            // Any other value counts as set when it converts to a non-zero integer; values that
            // fail to convert read as unset.
            try { return Convert.ToInt64(v) != 0; } catch { return false; }
        }
    }
}
