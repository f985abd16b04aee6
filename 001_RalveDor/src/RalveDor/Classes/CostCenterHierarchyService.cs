/*
 * Builds SQL filters and in-memory views over the cost-center tree stored in
 * Accounting_CostCenters. SubtreeIds and Nodes each read from the database and cache their results
 * for up to 90 seconds under one lock, and Invalidate, registered with DaqiqDatabaseContext,
 * empties both caches. Condition, NullableCondition and ScopeKey widen a single-center filter to
 * the center plus its descendants only inside an IncludeDescendants(true) scope, whose flag lives
 * in an AsyncLocal. AncestorChain walks parent links upward with a cycle and depth guard, and
 * FunctionOf, RollUp and SuggestChildCode work on the dictionary Nodes returns.
 */
using RalveDor.AppClasses.SystemTools;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace RalveDor.Classes
{
    public static class CostCenterHierarchyService
    {
        public static bool RollUpActive => _rollUp.Value;

        /// <summary>
        /// One row of Accounting_CostCenters as read by Nodes; the cached dictionary hands the same
        /// instances to every caller, so changing a field is seen by all readers until the next
        /// reload.
        /// </summary>
        public sealed class CenterNode
        {
            public int CenterID;
            public string CenterCode;
            public string CenterName;
            public int? ParentID;
            public bool IsActive;
            public string CenterType;

            public int? CompanyID;
            public int? CenterFunction;

            /// <summary>The code under the name the disclosure schedules read, and the main code they prefer when one is set.</summary>
            public string Code => CenterCode;
            public string MainCode;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object Sync = new object();
        /// <summary>
        /// Lifetime of both caches: Nodes reloads once its dictionary is older than this, and
        /// SubtreeIds empties its whole cache, not single entries, once this long has passed since
        /// the last clearing.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(90);
        private const int MaxDepth = 64;

        private static Dictionary<int, CenterNode> _nodes;
        private static DateTime _nodesLoadedUtc;
        /// <summary>
        /// Center id to its subtree ids, center first; the arrays are handed out as stored, so
        /// callers must not change them.
        /// </summary>
        private static readonly Dictionary<int, int[]> SubtreeCache = new Dictionary<int, int[]>();
        private static DateTime _subtreeLoadedUtc;

        static CostCenterHierarchyService()
        {
            // Registers Invalidate with DaqiqDatabaseContext under this class's full name; a
            // static constructor runs once, before the class is first used.
            DaqiqDatabaseContext.Register("RalveDor.Classes.CostCenterHierarchyService", new Action(Invalidate));
        }

        /// <summary>
        /// فلترة شجرية مؤقتة (رفع إلى المجموع) وقت بناء تقرير. التفعيل داخل using:
        /// using(CostCenterHierarchyService.IncludeDescendants(true)){ … }
        /// (AsyncLocal يمتد إلى async/await).
        /// </summary>
        private static readonly AsyncLocal<bool> _rollUp = new AsyncLocal<bool>();
        /// <summary>
        /// Sets the flag for the current async flow and returns a scope that restores the previous
        /// value on Dispose, so nested scopes unwind correctly when disposed in reverse order.
        /// </summary>
        public static IDisposable IncludeDescendants(bool include)
        {
            bool previous = _rollUp.Value;
            _rollUp.Value = include;
            return new RollUpScope(previous);
        }

        /// <summary>
        /// عبارة WHERE لمركز واحد: مساواة في الوضع الطبيعي، أو IN على
        /// (المركز + كل الفروع) داخل IncludeDescendants(true).
        /// </summary>
        public static string Condition(string column, int centerId, string paramExpr)
        {
            // With roll-up active the ids are inlined as integer literals, e.g. center 4 with
            // children 7 and 9 gives "col IN (4,7,9)"; otherwise paramExpr is emitted and the
            // caller must still bind it.
            string list = SubtreeIn(centerId);
            if (list != null) return column + " IN (" + list + ")";
            return column + " = " + paramExpr;
        }

        /// <summary>
        /// نسخة للمراكز الاختيارية (مثل ConsumerCenterID).
        /// </summary>
        public static string NullableCondition(string column, int? centerId, string paramExpr)
        {
            string list = centerId.HasValue ? SubtreeIn(centerId.Value) : null;
            if (list != null) return column + " IN (" + list + ")";
            // A null parameter makes the first term true, so no center means no filter on this
            // column.
            return "(" + paramExpr + " IS NULL OR " + column + " = " + paramExpr + ")";
        }

        public static string SubtreeCondition(string column, int centerId)
        {
            int[] ids = SubtreeIds(centerId);
            // Ignores the roll-up flag; SubtreeIds returns an empty array only for a non-positive
            // id, and then the condition matches no rows.
            if (ids.Length == 0) return "0 = 1";
            return column + " IN (" + string.Join(",", ids.Select(id => id.ToString(Inv))) + ")";
        }

        public static string ScopeKey(int centerId)
        {
            return SubtreeIn(centerId) != null ? "sub" : "own";
        }

        private static string SubtreeIn(int centerId)
        {
            if (!_rollUp.Value || centerId <= 0) return null;
            int[] ids = SubtreeIds(centerId);
            // Null means use the equality form: roll-up is off, the id is not positive, or the
            // subtree is the center alone, where IN would match the same rows.
            return ids.Length <= 1 ? null : string.Join(",", ids.Select(id => id.ToString(Inv)));
        }

        /// <summary>
        /// المركز وكل فروعه.
        /// </summary>
        public static int[] SubtreeIds(int centerId)
        {
            if (centerId <= 0) return Array.Empty<int>();
            lock (Sync)
            {
                // The cache is dropped whole when 90 seconds have passed since the last clearing,
                // so an entry stored just before that point lives only briefly.
                if (DateTime.UtcNow - _subtreeLoadedUtc > MaxAge)
                {
                    SubtreeCache.Clear();
                    _subtreeLoadedUtc = DateTime.UtcNow;
                }
                if (SubtreeCache.TryGetValue(centerId, out int[] hit)) return hit;
            }

            DataTable dt = new DataTable();
            using (var db = new DatabaseAccess())
            {
                // The recursive query starts from a seed row at depth 0 and adds each found row's
                // children one level at a time; the depth limit bounds it even if parent links
                // form a cycle. The query runs outside the lock, so simultaneous misses on one id
                // each query and the later store wins.
                db.GetData(@"
WITH RECURSIVE seed AS (SELECT @C AS CostCenterID),
descendants AS (
  SELECT CONVERT(NULL, SIGNED) AS ParentID, 0 AS Depth, CostCenterID FROM seed
  UNION
  SELECT cc.ParentID, d.Depth + 1 AS Depth, cc.CostCenterID
    FROM Accounting_CostCenters cc
    JOIN descendants d ON cc.ParentID = d.CostCenterID
   WHERE d.Depth < @Max
)
SELECT CostCenterID FROM descendants",
                    new[]
                    {
                        new MySqlParameter("@C", MySqlDbType.Int32) { Value = centerId },
                        new MySqlParameter("@Max", MySqlDbType.Int32) { Value = MaxDepth }
                    },
                    dt);
            }

            // The center goes first whether or not it exists in the table; the seed row and
            // non-positive ids are skipped, and Distinct removes ids reached at more than one
            // depth.
            var list = new List<int> { centerId };
            foreach (DataRow r in dt.Rows)
            {
                int id = Convert.ToInt32(r["CostCenterID"], Inv);
                if (id > 0 && id != centerId) list.Add(id);
            }
            int[] result = list.Distinct().ToArray();

            lock (Sync)
            {
                SubtreeCache[centerId] = result;
            }
            return result;
        }

        private sealed class RollUpScope : IDisposable
        {
            private readonly bool _previous;
            private bool _done;
            public RollUpScope(bool previous) { _previous = previous; }
            public void Dispose()
            {
                if (_done) return;
                _done = true;
                _rollUp.Value = _previous;
            }
        }
        /// <summary>
        /// تحميل كسول مخزّن مؤقتا (90 ثانية) كي لا تسحب كل فتحة شاشة قاعدة_المعلومات.
        /// </summary>
        public static IReadOnlyDictionary<int, CenterNode> Nodes()
        {
            lock (Sync)
            {
                if (_nodes != null && DateTime.UtcNow - _nodesLoadedUtc <= MaxAge)
                    return _nodes;
            }

            DataTable dt = new DataTable();
            using (var db = new DatabaseAccess())
            {
                // When the CenterFunction column is absent the query selects NULL under that name,
                // so the row reading below works on either schema.
                bool hasFunc = DaqiqSchemaContract.HasCostCenterFunctionColumn(db);
                string funcSel = hasFunc ? ", CenterFunction" : ", NULL AS CenterFunction";
                db.GetData("SELECT CostCenterID, CenterCode, CenterName, ParentID, IsActive, CenterType, CompanyID" + funcSel + " FROM Accounting_CostCenters", null, dt);
            }

            var dict = new Dictionary<int, CenterNode>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                int id = Convert.ToInt32(r["CostCenterID"], Inv);
                if (id <= 0) continue;
                dict[id] = new CenterNode
                {
                    CenterID = id,
                    CenterCode = Convert.ToString(r["CenterCode"], Inv) ?? string.Empty,
                    CenterName = Convert.ToString(r["CenterName"], Inv) ?? string.Empty,
                    ParentID = NullableInt(r["ParentID"]),
                    IsActive = r["IsActive"] != DBNull.Value && Convert.ToInt32(r["IsActive"], Inv) != 0,
                    CenterType = Convert.ToString(r["CenterType"], Inv) ?? CostCenterType.Profit,
                    CompanyID = NullableInt(r["CompanyID"]),
                    CenterFunction = NullableInt(r["CenterFunction"])
                };
            }

            lock (Sync)
            {
                _nodes = dict;
                _nodesLoadedUtc = DateTime.UtcNow;
            }
            return dict;
        }

        /// <summary>يفرغ كل المخزّن.</summary>
        public static void Invalidate()
        {
            // Resetting the subtree timestamp to MinValue makes the next SubtreeIds call clear
            // again and restart the 90-second window.
            lock (Sync)
            {
                _nodes = null;
                SubtreeCache.Clear();
                _subtreeLoadedUtc = DateTime.MinValue;
            }
        }

        public static bool HasChildren(IReadOnlyDictionary<int, CenterNode> nodes, int centerId)
        {
            return nodes != null && nodes.Values.Any(n => n.ParentID == centerId);
        }

        public static int? FunctionOf(IReadOnlyDictionary<int, CenterNode> nodes, int centerId)
        {
            // Explicit CenterFunction values 5 to 9 win, searched from the center upward so the
            // nearest counts; failing that, code leading digits are tried from the root down.
            // Example: no explicit values and codes 7101, 71, 5 from center to root gives 5, taken
            // from the root.
            if (nodes == null || centerId <= 0) return null;
            List<CenterNode> chain = AncestorChain(nodes, centerId);
            foreach (CenterNode n in chain)
                if (n.CenterFunction.HasValue && n.CenterFunction.Value >= 5 && n.CenterFunction.Value <= 9)
                    return n.CenterFunction.Value;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                int digit = LeadingFunctionDigit(chain[i].CenterCode);
                if (digit > 0) return digit;
            }
            return null;
        }

        /// <summary>
        /// المركز ثم الوالدين حتى الجذر — مع حارس حلقة من بيانات تالفة.
        /// </summary>
        public static List<CenterNode> AncestorChain(IReadOnlyDictionary<int, CenterNode> nodes, int centerId)
        {
            var chain = new List<CenterNode>();
            var seen = new HashSet<int>();
            // The walk stops at a null or unknown parent id, a repeated id, or MaxDepth nodes; the
            // center comes first and the root last, and a center not in nodes gives an empty list.
            for (int? id = centerId; id.HasValue && nodes.TryGetValue(id.Value, out CenterNode node) && seen.Add(node.CenterID) && chain.Count < MaxDepth; id = node.ParentID)
                chain.Add(node);
            return chain;
        }

        public static int LeadingFunctionDigit(string code)
        {
            // Only trimmed codes made entirely of digits count: "512" gives 5, "312" gives 0 and
            // "5A" gives 0.
            string c = (code ?? string.Empty).Trim();
            if (c.Length == 0 || !c.All(char.IsDigit)) return 0;
            int d = c[0] - '0';
            return (d >= 5 && d <= 9) ? d : 0;
        }

        public static string FunctionName(int? function)
        {
            switch (function ?? 0)
            {
                case 5: return "مخزن";
                case 6: return "مجموع";
                case 7: return "مكون";
                case 8: return "مكون أصغر";
                case 9: return "جرد";
                default: return "غير محدد";
            }
        }

        /// <summary>
        /// ترقية قيم المراكز إلى المجموع: كل قيمة تُضاف إلى مركزها وأجداده.
        /// </summary>
        public static Dictionary<int, decimal> RollUp(IReadOnlyDictionary<int, CenterNode> nodes, IDictionary<int, decimal> own)
        {
            var result = new Dictionary<int, decimal>();
            if (nodes == null) return result;
            foreach (CenterNode n in nodes.Values) result[n.CenterID] = 0m;
            if (own == null) return result;
            foreach (KeyValuePair<int, decimal> kv in own)
            {
                // Zero amounts and centers not in nodes are skipped; every other amount is added
                // to its center and each ancestor. Example: own C=10 and P=5, with P the parent of
                // C and R the parent of P, gives C 10, P 15, R 15, while every other node stays 0.
                if (kv.Value == 0m || !nodes.ContainsKey(kv.Key)) continue;
                foreach (CenterNode n in AncestorChain(nodes, kv.Key))
                    result[n.CenterID] += kv.Value;
            }
            return result;
        }

        /// <summary>
        /// أوّل كود حر للمركز التحتي، يُرجع null إن لم يوجد كود متاح أو كان كود الأب غير رقمي.
        /// </summary>
        public static string SuggestChildCode(IReadOnlyDictionary<int, CenterNode> nodes, int parentId)
        {
            if (nodes == null || parentId <= 0 || !nodes.TryGetValue(parentId, out CenterNode parent)) return null;
            string parentCode = (parent.CenterCode ?? string.Empty).Trim();
            if (parentCode.Length == 0 || !parentCode.All(char.IsDigit)) return null;

            var occupied = new HashSet<string>(nodes.Values.Select(n => (n.CenterCode ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
            var directSuffixes = nodes.Values.Where(n => n.ParentID == parentId)
                .Select(n => (n.CenterCode ?? string.Empty).Trim())
                .Where(c => c.Length > parentCode.Length && c.StartsWith(parentCode, StringComparison.Ordinal) && c.All(char.IsDigit))
                .ToList();

            int len = 2;
            long next = 1;
            if (directSuffixes.Count > 0)
            {
                // The suffix length most children use wins, ties going to the shorter, capped at
                // 8, and numbering resumes after the largest suffix of that length. Example:
                // parent 51 with children 5101, 5102, 5105 suggests 5106 if no center anywhere
                // already uses that code.
                var dominant = directSuffixes.GroupBy(c => c.Length - parentCode.Length)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First();
                len = Math.Min(dominant.Key, 8);
                next = dominant.Max(c => long.Parse(c.Substring(parentCode.Length), NumberStyles.None, Inv)) + 1;
            }

            // Each longer length restarts at 1 once a length is used up: with two-digit suffixes
            // up to 99 taken, parent 51 moves on to 51001; with no numeric children the first try
            // is the parent code plus "01".
            for (int l = len; l <= 8; l++)
            {
                long cap = 1;
                for (int x = 0; x < l; x++) cap *= 10;
                for (long ix = l == len ? next : 1; ix < cap; ix++)
                {
                    string candidate = parentCode + ix.ToString(Inv).PadLeft(l, '0');
                    if (!occupied.Contains(candidate)) return candidate;
                }
            }
            return null;
        }

        private static int? NullableInt(object raw)
        {
            // Null, DBNull, zero and negative values all become null.
            if (raw == null || raw == DBNull.Value) return null;
            int v = Convert.ToInt32(raw, Inv);
            return v > 0 ? v : (int?)null;
        }
    }
}
