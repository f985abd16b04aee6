/*
 * Rejects a recipe-composition change that would make an item unit depend on itself. EnsureNoCycle
 * first refuses a direct self-link. It then builds a parent-to-components graph from every saved
 * composition row, overlays unsaved edits supplied by the caller, and replaces the parent's
 * components with the proposed list. Finally it walks the graph from the parent, looking for a
 * path back to it. A path found this way becomes an Arabic error that lists each unit in order,
 * labelled by Describe.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// Blocks recipe-composition graphs that would create a circular dependency.
    /// </summary>
    public static class ItemCompositionCycleGuard
    {
        /// <summary>Maximum path length followed when searching for a composition cycle.</summary>
        public const int MaxDepth = 30;

        /// <summary>
        /// Throws if connecting parentItemUnitId to componentItemUnitIds would
        /// create a parent-of-itself composition (self-link or closed cycle).
        /// pendingGraph lets the edit forms validate the document being typed.
        /// </summary>
        public static void EnsureNoCycle(
            DatabaseAccess db,
            int parentItemUnitId,
            IEnumerable<int> componentItemUnitIds,
            IDictionary<int, List<int>> pendingGraph = null)
        {
            if (parentItemUnitId <= 0 || componentItemUnitIds == null)
                return;

            // Non-positive ids are dropped and duplicates collapsed; if nothing remains, the
            // method returns without any query.
            var components = componentItemUnitIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (components.Count == 0)
                return;

            // The self-link test needs no graph, so it fails before the composition table is read.
            if (components.Contains(parentItemUnitId))
            {
                throw new InvalidOperationException(
                    "لا يمكن أن يكون الصنف مكوّناً من نفسه في نفس الدستور: " +
                    Describe(db, parentItemUnitId) +
                    "." +
                    Environment.NewLine +
                    "أزل العنصر المكرر أو اختر وحدة صنف مركز مختلفة.");
            }

            Dictionary<int, List<int>> graph = LoadPersistedGraph(db);

            if (pendingGraph != null)
            {
                foreach (var pair in pendingGraph)
                {
                    // Each pending entry replaces the whole saved component list of its parent, so
                    // a component removed in the form no longer counts as an edge.
                    graph[pair.Key] = pair.Value
                        .Where(id => id > 0)
                        .Distinct()
                        .ToList();
                }
            }

            // Written last so the proposed components override both the saved rows and any pending
            // entry for the same parent.
            graph[parentItemUnitId] = components;

            List<int> cyclePath = FindCycleFrom(graph, parentItemUnitId);
            if (cyclePath != null)
            {
                throw new InvalidOperationException(
                    "تم إلغاء الحفظ لأن هذا الارتباط يسبب تركيباً دائرياً بين الأصناف." +
                    Environment.NewLine +
                    string.Join(
                        " ← ",
                        cyclePath.Select(id => Describe(db, id))) +
                    Environment.NewLine +
                    "أزل إحدى الإضافات الأخيرة ثم أعد المحاولة.");
            }
        }

        private static Dictionary<int, List<int>> LoadPersistedGraph(DatabaseAccess db)
        {
            var graph = new Dictionary<int, List<int>>();
            if (db == null)
                return graph;

            var data = new DataTable();
            db.GetData(
                "SELECT ParentItemUnitID, ComponentItemUnitID FROM item_unit_components",
                null,
                data);

            foreach (DataRow row in data.Rows)
            {
                // A NULL id would make Convert.ToInt32 throw. Rows with zero or negative ids are
                // skipped, and duplicate edges are stored once.
                int parent = Convert.ToInt32(row["ParentItemUnitID"]);
                int component = Convert.ToInt32(row["ComponentItemUnitID"]);
                if (parent <= 0 || component <= 0)
                    continue;

                List<int> list;
                if (!graph.TryGetValue(parent, out list))
                {
                    list = new List<int>();
                    graph[parent] = list;
                }

                if (!list.Contains(component))
                    list.Add(component);
            }

            return graph;
        }

        /// <summary>
        /// DFS that returns the first simple cycle reachable from startId, or
        /// null when the graph is acyclic. Paths are capped at MaxDepth to keep
        /// pathological datasets interactive.
        /// </summary>
        private static List<int> FindCycleFrom(
            Dictionary<int, List<int>> graph,
            int startId)
        {
            // Each stack entry is a whole path starting at startId. Example: edges 1→2, 2→3 and
            // 3→1 searched from 1 push [1,2], then [1,2,3], then [1,2,3,1], which is returned
            // because its tail equals the start.
            var stack = new Stack<List<int>>();
            List<int> firstHops;
            if (!graph.TryGetValue(startId, out firstHops))
                return null;

            foreach (int first in firstHops)
                stack.Push(new List<int> { startId, first });

            var visited = new HashSet<int>();

            while (stack.Count > 0)
            {
                List<int> path = stack.Pop();
                int tail = path[path.Count - 1];

                // The start check comes before the visited test, and startId is never marked
                // visited, so any edge leading back to it ends the search.
                if (tail == startId)
                    return path;

                // Paths with more than MaxDepth entries are not extended, and their tail is not
                // marked visited.
                if (path.Count > MaxDepth)
                    continue;

                // Each unit's successors are pushed at most once, from the first path that reaches
                // that unit.
                if (!visited.Add(tail))
                    continue;

                List<int> next;
                if (!graph.TryGetValue(tail, out next))
                    continue;

                foreach (int step in next)
                {
                    var extended = new List<int>(path) { step };
                    stack.Push(extended);
                }
            }

            return null;
        }

        /// <summary>Barcode · Name when resolvable, otherwise the numeric id.</summary>
        public static string Describe(DatabaseAccess db, int itemUnitId)
        {
            if (db == null || itemUnitId <= 0)
                return "الوحدة #" + itemUnitId;

            try
            {
                object name = db.ExecuteScalar(
                    "SELECT CONCAT(iu.Barcode,' · ',i.Name) FROM item_unit iu " +
                    "INNER JOIN items i ON i.ItemID = iu.ItemID " +
                    "WHERE iu.ItemUnitID = @id LIMIT 1",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = itemUnitId } });

                string label = name == null || name == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(name);

                // CONCAT yields NULL when either the barcode or the name is NULL. An empty barcode
                // and an empty name give " · ", which trims to "·". Both cases fall back to the
                // numeric label.
                return string.IsNullOrWhiteSpace(label) || label.Trim() == "·"
                    ? "الوحدة #" + itemUnitId
                    : label.Trim();
            }
            catch (MySqlException)
            {
                return "الوحدة #" + itemUnitId;
            }
        }
    }
}
