/*
 * Builds a cost-center tree report of cost, revenue and their difference for a fiscal year and
 * date range. LoadData reads per-center balance rows from KashfHisab and splits them into
 * per-center own amounts and an unallocated bucket. It rolls the own amounts up the hierarchy from
 * CostCenterHierarchyService, then walks that tree depth-first into a StatementBuffer of keyed
 * rows plus a grand total. ApplyResult writes the buffer into the StatementGrid that BuildContent
 * creates, so BuildContent must run before any result is applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;

namespace ProjectReports
{
    using System.Runtime.CompilerServices;

    internal sealed class CostCenterTreeBalancesSurface : ReportSurfaceBase<StatementBuffer>
    {
        private const string ReportCode = "RptCostCenterTreeBalances";
        private const string KeyShowEmpty = "showEmpty";
        private const string KeyCost = "Cost", KeyOwnCost = "OwnCost", KeyRevenue = "Revenue", KeyOwnRevenue = "OwnRevenue", KeyResult = "Result", KeyFunction = "Function", KeyStatus = "Status";
        private StatementGrid _grid;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public CostCenterTreeBalancesSurface(DaqiqReportHost host, ReportPermissions permissions)
            : base(host, permissions, Localization2.UiStrings.BTo(), Localization2.UiStrings.aST())
        {
        }

        protected override string IdleTitle => Localization2.UiStrings.JcY();
        protected override string NoDataTitle => Localization2.UiStrings.Jcy();
        protected override string NoDataHint => Localization2.UiStrings.JcZ();
        protected override string LoadFailedMessage => Localization2.UiStrings.Jcz();

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(Localization2.UiStrings.HJ())
                .UseDateRange(ReportDateMode.Range)
                .UseCostCenter(Localization2.UiStrings.JDA())
                .AddToggle(Localization2.UiStrings.JDa(), Localization2.UiStrings.JDB(), false, Localization2.UiStrings.JDb());
            // LoadData already shows a selected center's whole subtree, because it uses that
            // center as the single root and Visit recurses through its children.
            bar.CostCenter.AllowIncludeChildren = false;
        }

        protected override System.Windows.UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = Localization2.UiStrings.dOE(),
                CodeWidth = 100,
                CaptionHeader = Localization2.UiStrings.Bgn(),
                CaptionMinWidth = 240
            };
            _grid.ShowDrillColumn = false;
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override StatementBuffer LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var result = new StatementBuffer();
            // The toggle is looked up by the same JDa() key it was registered with in
            // ConfigureFilters, and it defaults to false, so empty centers are hidden unless the
            // user asks for them.
            bool showEmpty = query.Toggle(Localization2.UiStrings.JDa(), false);
            var balanceTable = new KashfHisab
            {
                DateFrom = query.DateFrom.Date,
                DateTo = query.DateTo.Date,
                CurrentFiscalYearID = query.FiscalYearId
            }.GetCostCenterOwnResults();
            cancellationToken.ThrowIfCancellationRequested();

            // Invalidate is called before Nodes on every load. Nodes yields the dictionary keyed
            // by CenterID that every later lookup and ContainsKey check uses.
            CostCenterHierarchyService.Invalidate();
            var nodes = CostCenterHierarchyService.Nodes();
            if (!DaqiqBusinessTypeService.IsSectorGroupVisible(Localization2.UiStrings.aMr()))
                nodes = nodes.Values.Where(static node => !string.Equals(node.CenterType, Localization2.UiStrings.aXQ(), StringComparison.OrdinalIgnoreCase)).ToDictionary(static node => node.CenterID, static node => node);
            var ownCost = new Dictionary<int, decimal>();
            var ownRevenue = new Dictionary<int, decimal>();
            decimal unallocatedCost = 0m, unallocatedRevenue = 0m;
            foreach (DataRow row in balanceTable.Rows)
            {
                // A row whose id is zero or negative, or whose center is not in nodes, goes to the
                // unallocated totals. A DBNull amount counts as 0. If a center has two rows, the
                // later row overwrites the earlier one instead of being added to it.
                var centerId = Convert.ToInt32(row[Localization2.UiStrings.adj()], Inv);
                var rowCost = row[Localization2.UiStrings.IF()] == DBNull.Value ? 0m : Convert.ToDecimal(row[Localization2.UiStrings.IF()], Inv);
                var rowRevenue = row[Localization2.UiStrings.BVp()] == DBNull.Value ? 0m : Convert.ToDecimal(row[Localization2.UiStrings.BVp()], Inv);
                if (centerId > 0 && nodes.ContainsKey(centerId))
                {
                    ownCost[centerId] = rowCost;
                    ownRevenue[centerId] = rowRevenue;
                }
                else
                {
                    unallocatedCost += rowCost;
                    unallocatedRevenue += rowRevenue;
                }
            }

            var rolledCost = CostCenterHierarchyService.RollUp(nodes, ownCost);
            var rolledRevenue = CostCenterHierarchyService.RollUp(nodes, ownRevenue);
            var companyId = ReportLookupService.SafeCompanyId();
            // A node is in scope when no company id is available (zero or less), when the node has
            // no company, or when its company matches. Example: with companyId 3, a node with
            // CompanyID 5 is excluded. The filter only limits which nodes can be roots; Visit does
            // not re-check children against it.
            Func<CostCenterHierarchyService.CenterNode, bool> inScope = node => companyId <= 0 || !node.CompanyID.HasValue || node.CompanyID.Value == companyId;
            // A known selected center becomes the only root. Otherwise the roots are in-scope
            // nodes that have no parent or whose parent is missing from nodes, sorted by code with
            // NaturalCodeComparer.
            var roots = query.CostCenterId > 0 && nodes.ContainsKey(query.CostCenterId)
                ? new List<CostCenterHierarchyService.CenterNode> { nodes[query.CostCenterId] }
                : nodes.Values.Where(node => inScope(node) && (!node.ParentID.HasValue || !nodes.ContainsKey(node.ParentID.Value))).OrderBy(static node => node.CenterCode, NaturalCodeComparer.Instance).ToList();
            // A lookup returns an empty sequence for a key it does not hold, so leaf centers need
            // no special case in Visit.
            var children = nodes.Values.Where(node => node.ParentID.HasValue).ToLookup(static node => node.ParentID.Value);
            var amounts = new List<decimal>();
            var visited = new HashSet<int>();
            decimal totalCost = 0m, totalRevenue = 0m;

            void Visit(CostCenterHierarchyService.CenterNode node, int level, string parentKey)
            {
                // The visited set stops a cycle or a node reached twice from being emitted again,
                // and the level cap of 64 bounds the recursion depth. A node is marked before the
                // empty check, so a skipped node stays marked.
                if (!visited.Add(node.CenterID) || level > 64) return;
                cancellationToken.ThrowIfCancellationRequested();

                var cost = rolledCost[node.CenterID];
                var revenue = rolledRevenue[node.CenterID];
                ownCost.TryGetValue(node.CenterID, out var ownCostValue);
                ownRevenue.TryGetValue(node.CenterID, out var ownRevenueValue);
                // When a center's rolled cost and revenue are both zero and empty rows are hidden,
                // the method returns before recursing, so the center's whole subtree is left out.
                if (!showEmpty && cost == 0m && revenue == 0m) return;

                var hasChildren = children[node.CenterID].Any();
                // Each child receives this key as its ParentKey, which is how the grid rows are
                // linked into a tree.
                var key = Localization2.UiStrings.CIM() + node.CenterID.ToString(Inv);
                var row = new StatementRow(hasChildren ? StatementRowKind.Section : StatementRowKind.Leaf, node.CenterName, level)
                {
                    Key = key,
                    ParentKey = parentKey,
                    Code = node.CenterCode
                };
                // The own-amount columns are filled only on section rows; leaf rows get null
                // there. The difference column is revenue minus cost: revenue 1,000 and cost 1,250
                // give -250.
                row.Set(Localization2.UiStrings.IF(), cost)
                .Set(Messages.MessageTexts.amT(), hasChildren ? (decimal?)ownCostValue : null)
                .Set(Localization2.UiStrings.BVp(), revenue)
                .Set(Messages.MessageTexts.amt(), hasChildren ? (decimal?)ownRevenueValue : null)
                .Set(Localization2.UiStrings.JDc(), revenue - cost)
                .Set(Localization2.UiStrings.JDD(), CostCenterHierarchyService.FunctionName(CostCenterHierarchyService.FunctionOf(nodes, node.CenterID)))
                .Set(Localization2.UiStrings.Bzd(), node.IsActive ? Localization2.UiStrings.LC() : Messages.MessageTexts.zt());
                // Every emitted row contributes its rolled cost and revenue, and
                // ReportAmountFormat.ForValues later uses these values to pick the amount format.
                amounts.Add(cost);
                amounts.Add(revenue);
                result.Rows.Add(row);
                result.CenterCount++;

                foreach (var child in children[node.CenterID].OrderBy(static child => child.CenterCode, NaturalCodeComparer.Instance))
                    Visit(child, level + 1, key);
            }

            foreach (var root in roots)
            {
                // Only root values are summed into the grand totals, never the value of each
                // visited row.
                totalCost += rolledCost[root.CenterID];
                totalRevenue += rolledRevenue[root.CenterID];
                Visit(root, 0, null);
            }

            // The unallocated row appears only when no single center is selected and at least one
            // unallocated amount is nonzero. For example, cost 200 and revenue 0 show a difference
            // of -200, and both amounts are also added to the grand totals.
            if (query.CostCenterId <= 0 && (unallocatedCost != 0m || unallocatedRevenue != 0m))
            {
                var row = new StatementRow(StatementRowKind.Leaf, Localization2.UiStrings.fys(), 0)
                {
                    Key = Localization2.UiStrings.JDC()
                };
                row.Set(Localization2.UiStrings.IF(), unallocatedCost)
                .Set(Localization2.UiStrings.BVp(), unallocatedRevenue)
                .Set(Localization2.UiStrings.JDc(), unallocatedRevenue - unallocatedCost)
                .Set(Localization2.UiStrings.JDD(), CostCenterHierarchyService.FunctionName(null))
                .Set(Localization2.UiStrings.Bzd(), string.Empty);
                result.Rows.Add(row);
                totalCost += unallocatedCost;
                totalRevenue += unallocatedRevenue;
            }

            // The grand-total label depends on whether one center is selected.
            result.Total = new StatementRow(StatementRowKind.Grand, query.CostCenterId > 0 ? Localization2.UiStrings.JDd() : Localization2.UiStrings.bfi(), 0) { Key = Localization2.UiStrings.gXY() };
            result.Total.Set(Localization2.UiStrings.IF(), totalCost).Set(Localization2.UiStrings.BVp(), totalRevenue).Set(Localization2.UiStrings.JDc(), totalRevenue - totalCost);
            result.Format = ReportAmountFormat.ForValues(amounts);
            // The Info message is always attached here, but ApplyResult shows it only when there
            // are rows.
            result.Validation = new ReportValidationState(ReportValidationStatus.Info,
                new[] { new ReportValidationMessage(ReportValidationStatus.Info, Localization2.UiStrings.JDE(), Localization2.UiStrings.JDe()) }, null);
            return result;
        }

        /// <summary>
        /// A null buffer, or one with no rows, counts as having no data.
        /// </summary>
        protected override bool HasData(StatementBuffer result) => result != null && result.Rows.Count > 0;

        protected override void ApplyResult(ReportQuery query, StatementBuffer result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(Columns());
            // The total row goes to the grid only when at least one detail row exists.
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);
            var chips = query.BuildChips().ToList();
            // The extra chip shows CenterCount, which is the number of center rows Visit emitted;
            // the unallocated row is not counted.
            chips.Add(new ReportChip(Localization2.UiStrings.fNE(), Localization2.UiStrings.JDF(), result.CenterCount.ToString(Inv), ReportChipTone.Neutral));
            SetChips(chips);
            Shell.SetValidation(result.Rows.Count > 0 ? result.Validation : ReportValidationState.Empty);
            SetDynamicTitle(Localization2.UiStrings.JDf() + (query.CostCenterId > 0 ? query.CostCenterName + Localization2.UiStrings.itF() : Localization2.UiStrings.FdY()));
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // A null request from the base is passed through unchanged. Any other request gets the
            // Analytical template and landscape orientation.
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }

            return request;
        }

        /// <summary>
        /// Yields seven columns whose keys match the keys set on each StatementRow in LoadData.
        /// Five are amount columns; the function and status columns are text and carry print
        /// weights.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> Columns()
        {
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.IF(), Messages.MessageTexts.amU(), null, 140);
            yield return ReportColumnDefinition.Amount(Messages.MessageTexts.amT(), Messages.MessageTexts.amu(), null, 120);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.BVp(), Messages.MessageTexts.amV(), null, 130);
            yield return ReportColumnDefinition.Amount(Messages.MessageTexts.amt(), Messages.MessageTexts.amv(), null, 120);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.JDc(), Messages.MessageTexts.amW(), null, 130);
            yield return new ReportColumnDefinition(Localization2.UiStrings.JDD(), Localization2.UiStrings.Htz(), ReportColumnKind.Text) { Width = 170, MinWidth = 120, PrintWeight = 1.2f };
            yield return new ReportColumnDefinition(Localization2.UiStrings.Bzd(), Localization2.UiStrings.bUC(), ReportColumnKind.Text) { Width = 80, MinWidth = 64, PrintWeight = 0.6f };
        }

    }

}
