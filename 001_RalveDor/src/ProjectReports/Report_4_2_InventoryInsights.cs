/*
 * Builds an inventory list report showing received units, balance quantity and category per item,
 * with an optional value column that appears only when the screen's cost permission allows it.
 * LoadData reads a store/category summary table, turns each data row into a leaf StatementRow, and
 * sums a grand-total row. It also collects every shown amount so a single number format fits them
 * all. ApplyResult then pushes that format, the columns from Columns() and the rows into the grid
 * that BuildContent created, and shows filter chips and a title. The host class at the end opens
 * the report window under the inventory-list permission key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.Classes;
using static RalveDor.Item;
using ProjectReports;

namespace ProjectReports
{
    internal sealed class InventoryInsightsSurface
        : ReportSurfaceBase<StatementData>
    {
        /// <summary>
        /// Set once in the constructor from the screen permission and read by LoadData, ApplyResult
        /// and Columns, so rows, totals, columns and chips agree on whether value is shown.
        /// </summary>
        private readonly bool _canViewCost;
        private StatementGrid _grid;

        public InventoryInsightsSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions,
                   MelroliaReportKeys.InventoryList, "قائمة الجرد")
        {
            bool canViewValue;
            // The same inventory-list key is passed for both key arguments; the second output flag
            // is held in a local and not used after this call.
            MelroliaReportCostGuard.ReadScreenPermission(MelroliaReportKeys.InventoryList,
                MelroliaReportKeys.InventoryList,
                out _canViewCost, out canViewValue);
        }

        protected override string OutputTitle
        {
            get { return "قائمة الجرد"; }
        }

        protected override string NoDataTitle
        {
            get { return "لا توجد أصناف تطابق المعايير الحالية."; }
        }

        protected override string NoDataHint
        {
            get { return "غيّر المستودع أو التصنيف في شريط المعايير."; }
        }

        protected override string LoadFailedMessage
        {
            get { return "تعذّر جلب قائمة الجرد."; }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseStore(MelroliaReportBrand.StoreCaptionHeader,
                            Texts.InventoryAllStores)
               .UseItemCategory(MelroliaReportBrand.CategoryCaptionHeader,
                                Texts.InventoryAllCategories);
        }

        protected override UIElement BuildContent()
        {
            // Sorting is on and the code column is off; the item description fills the caption
            // column, whose minimum width is 260.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                ShowCodeColumn = false,
                CaptionHeader = MelroliaReportBrand.StoreCaptionHeader,
                CaptionMinWidth = 260
            };
            // Stored as PrimaryGrid as well as in _grid because ApplyResult needs the concrete
            // StatementGrid methods.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override StatementData LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            var result = new StatementData();
            // A store or category id of zero or less is sent as null below, which ApplyResult
            // shows with the all-stores or all-categories caption.
            int storeId = ReportQueryLookups.StoreId(query);
            int catId = ReportQueryLookups.ItemCategoryId(query);

            var ops = new OpsInventoryReports();
            // Cancellation is checked before and after the query call and on each row, so a
            // cancelled load stops without building a partial result.
            cancellationToken.ThrowIfCancellationRequested();
            var inv = ops.GetInventoryByStoreSummary(
                catId > 0 ? (int?)catId : null,
                null,
                storeId > 0 ? (int?)storeId : null);
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty table gives a result with no rows and no Total, which HasData
            // reports as no data.
            if (inv == null || inv.Rows.Count == 0)
                return result;

            // Holds received and balance for each row, plus line value when cost is visible, so
            // the format is derived only from numbers the grid will display.
            var amounts = new List<decimal>();
            decimal totalUnits = 0m, totalLine = 0m, totalReceived = 0m;
            foreach (DataRow row in inv.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                decimal received = Dec(row, MelroliaReportBrand.Text.ListReceivedUnitsColumn);
                decimal lineValue = Dec(row, MelroliaReportBrand.Text.ListLineValueColumn);
                decimal balance = Dec(row, MelroliaReportBrand.Text.ListBalanceQtyColumn);
                var r = new StatementRow(StatementRowKind.Leaf,
                    Str(row, MelroliaReportBrand.Text.ItemDesc),
                    level: 0)
                {
                    Key = Str(row, MelroliaReportBrand.Text.ItemCode)
                };
                r.Set(MelroliaReportBrand.Text.ListReceivedUnitsColumn, received)
                 .Set(MelroliaReportBrand.Text.ListBalanceQtyColumn, balance)
                 .Set(MelroliaReportBrand.Text.ListCategoryColumn,
                      Str(row, MelroliaReportBrand.Text.ListCategoryColumn));
                // When cost is hidden the line value is neither stored on the row nor counted in
                // the format or the total, so it cannot leak into the grid or any output.
                if (_canViewCost)
                {
                    r.Set(MelroliaReportBrand.Text.ListLineValueColumn, lineValue);
                    amounts.Add(lineValue);
                    totalLine += lineValue;
                }
                result.Rows.Add(r);

                // Example: rows with received 10 and 5 and balances 3 and 2 give a total of 15
                // received and 5 balance.
                totalReceived += received;
                totalUnits += balance;
                amounts.Add(received);
                amounts.Add(balance);
            }
            // The grand-total row is built only after the loop, so its sums cover every row the
            // loop added.
            result.Total = new StatementRow(
                StatementRowKind.Grand, MelroliaPrintText.MovementAmountTotalHeader, level: 0)
            { Key = MelroliaPrintText.ReportRowTotal };
            result.Total.Set(MelroliaReportBrand.Text.ListReceivedUnitsColumn, totalReceived)
                       .Set(MelroliaReportBrand.Text.ListBalanceQtyColumn, totalUnits);
            if (_canViewCost)
                result.Total.Set(MelroliaReportBrand.Text.ListLineValueColumn, totalLine);
            result.Format = ReportAmountFormat.ForValues(amounts);
            return result;
        }

        protected override bool HasData(StatementData result)
        {
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, StatementData result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(Columns());
            // The footer total is passed only when a Total exists and there is at least one row;
            // otherwise null means no footer.
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0
                ? new[] { result.Total } : null);
            // The store and category chips show the selected name and use the Active tone only
            // when the matching id is positive; the third chip shows the row count formatted with
            // the invariant culture.
            var chips = new List<ReportChip>
            {
                new ReportChip(MelroliaReportBrand.CategoryCaptionHeader,
                               MelroliaReportBrand.StoreCaptionHeader,
                               ReportQueryLookups.StoreId(query) > 0
                                   ? ReportQueryLookups.StoreName(query)
                                   : Texts.InventoryAllStores,
                               ReportQueryLookups.StoreId(query) > 0
                                   ? ReportChipTone.Active : ReportChipTone.Neutral),
                new ReportChip(Texts.ItemsCategoryFilterCaption,
                               MelroliaReportBrand.CategoryCaptionHeader,
                               ReportQueryLookups.ItemCategoryId(query) > 0
                                   ? ReportQueryLookups.ItemCategoryName(query)
                                   : Texts.InventoryAllCategories,
                               ReportQueryLookups.ItemCategoryId(query) > 0
                                   ? ReportChipTone.Active : ReportChipTone.Neutral),
                new ReportChip(Texts.InventoryRowsChip, Texts.ItemsSubtitle,
                               result.Rows.Count.ToString(Inv), ReportChipTone.Neutral)
            };
            // A warning chip is added only when cost is hidden, so the user knows the value column
            // was left out on purpose.
            if (!_canViewCost)
                chips.Add(new ReportChip(Texts.InventoryPermissionChip, string.Empty,
                    Texts.ItemsChipCostHidden, ReportChipTone.Warning));
            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
            // The title adds the selected category name, or the all-categories text when none is
            // selected.
            SetDynamicTitle("قائمة الجرد — "
                + (ReportQueryLookups.ItemCategoryId(query) > 0
                    ? ReportQueryLookups.ItemCategoryName(query)
                    : Texts.InventoryAllCategories));
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return null, so the print settings are applied only to a real request.
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// Columns are yielded in display order: received, value (cost permission only), balance,
        /// then the text category column with a print weight of 0.7.
        /// </summary>
        private IEnumerable<ReportColumnDefinition> Columns()
        {
            yield return ReportColumnDefinition.Amount(MelroliaReportBrand.Text.ListReceivedUnitsColumn,
                Texts.InventoryReceivedQtyCaption, width: 140);
            if (_canViewCost)
                yield return ReportColumnDefinition.Amount(MelroliaReportBrand.Text.ListLineValueColumn,
                    Texts.InventoryUnitCostCaption, width: 148);
            yield return ReportColumnDefinition.Amount(MelroliaReportBrand.Text.ListBalanceQtyColumn,
                Texts.InventoryBalanceQtyCaption, width: 148);
            yield return new ReportColumnDefinition(MelroliaReportBrand.Text.ListCategoryColumn,
                Texts.ItemsCategoryFilterCaption, ReportColumnKind.Text)
            { Width = 108, MinWidth = 82, PrintWeight = 0.7f };
        }

        /// <summary>
        /// A missing column or a DBNull value gives an empty string instead of an exception, so the
        /// row still builds.
        /// </summary>
        private static string Str(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return string.Empty;
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        /// <summary>
        /// A missing column gives 0, and so does any value ReportAmountFormat.ToDecimal cannot
        /// convert, which keeps the totals summing.
        /// </summary>
        private static decimal Dec(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column)) return 0m;
            return ReportAmountFormat.ToDecimal(row[column]) ?? 0m;
        }

        /// <summary>
        /// Used for the row-count chip and for string conversion so output does not depend on the
        /// user's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// A holder for rows, an optional total, a number format, mode and column settings; by default
    /// it uses two decimals, parentheses and blank zeros.
    /// </summary>
    internal sealed class StatementData2
    {
        public StatementRow Total;
        public bool Detailed;
        public bool ShowCode;
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, parentheses: true, blankZero: true);
        public string ModeKey = string.Empty;
        public string ModeCaption = string.Empty;
        public List<ReportColumnDefinition> Columns = new List<ReportColumnDefinition>();
    }
}

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    public sealed class FrmInventoryInsightsWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return MelroliaReportKeys.InventoryList; }
        }

        protected override string TitleText
        {
            get { return "قائمة الجرد"; }
        }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            // Returns an InventoryReportScreen built with this host and the permissions passed in.
            return new InventoryReportScreen(this, permissions);
        }
    }
}
