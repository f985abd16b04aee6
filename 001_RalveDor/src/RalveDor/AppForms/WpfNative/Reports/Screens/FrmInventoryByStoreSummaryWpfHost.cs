/*
 * Defines an inventory-by-store summary report in two parts: a host window that supplies the title
 * and permission key and creates the report surface, and the surface itself. The surface adds
 * store, category, item, cost-method and column-mode filters. It turns the chosen options into a
 * stock-on-hand query and converts each returned row into a grid row, with a grand total and a
 * number format. It then fills the grid, chips and window title. Cost values are included only
 * when the cost permission read in the constructor allows them. The cost-method choice travels
 * through the query under one choice key, and saved state can restore it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.Classes;
using static RalveDor.Item;
using RalveDor.Models;
using ItemCatalog.Views;
using Localization2;
using Messages;
using ProjectReports;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// مضيف تقرير ملخص أرصدة الأصناف حسب المخزن.
    /// </summary>
    public sealed class FrmInventoryByStoreSummaryWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey
        {
            get { return UiStrings.InventoryByStoreSummaryPermissionKey(); }
        }

        protected override string TitleText
        {
            get { return UiStrings.InventoryByStoreSummaryTitle(); }
        }

        /// <summary>
        /// Each call returns a new surface bound to this host and the permissions passed in.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new StoreSummarySurface(this, permissions);
        }
    }
}

namespace ProjectReports
{
    /// <summary>
    /// سطح تقرير أرصدة الأصناف حسب المخزن: الكمية والمعدل اليومي وأيام التغطية، والتكلفة عند توفّر صلاحيّتها،
    /// مع اختيار طريقة التكلفة ووضع الأعمدة المفصّل.
    /// </summary>
    internal sealed class StoreSummarySurface : ReportSurfaceBase<StockOnHandReportData>
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Names are resolved once, when the type is initialised. Ids do not follow list order.
        /// Index 0, FIFO with id 6, is the fallback used by ResolveMethod, OnQueryBuilding and the
        /// initial combo selection.
        /// </summary>
        private static readonly List<CostMethodOption> CostMethods = new List<CostMethodOption>
        {
            new CostMethodOption { Id = 6, Name = UiStrings.InventoryCostMethodFifo(), Method = CostMethod.FIFO },
            new CostMethodOption { Id = 1, Name = UiStrings.InventoryCostMethodFirst(), Method = CostMethod.First },
            new CostMethodOption { Id = 5, Name = UiStrings.InventoryCostMethodLast(), Method = CostMethod.Last },
            new CostMethodOption { Id = 2, Name = UiStrings.InventoryCostMethodMin(), Method = CostMethod.Min },
            new CostMethodOption { Id = 4, Name = UiStrings.InventoryCostMethodMax(), Method = CostMethod.Max },
            new CostMethodOption { Id = 3, Name = UiStrings.InventoryCostMethodAverage(), Method = CostMethod.Average }
        };
        private const string KeyCostMethod = "costmethod";
        private const string KeyColumns = "cols";
        private const string ColumnsDetailed = "full";

        /// <summary>
        /// Read once in the constructor and never changed. It decides whether average and
        /// accumulated cost appear in rows, totals, columns and the amount-format range, and
        /// whether a warning chip is shown.
        /// </summary>
        private readonly bool _canViewCost;
        private StatementGrid _grid;
        private ComboBox _costMethod;

        public StoreSummarySurface(
            MelroliaReportHost host,
            ReportPermissions permissions)
            : base(
                host,
                permissions,
                UiStrings.InventoryByStoreSummaryScreenId(),
                UiStrings.InventoryByStoreSummarySubtitle())
        {
            bool warningPermission;
            // The screen id is passed for both identifiers. Only the first out value is kept, in
            // _canViewCost, and it gates all cost output of this surface.
            MelroliaReportCostGuard.ReadScreenPermission(
                UiStrings.InventoryByStoreSummaryScreenId(),
                UiStrings.InventoryByStoreSummaryScreenId(),
                out _canViewCost,
                out warningPermission);
        }

        /// <summary>عنوان طباعة الجلسة من نصوص الشاشة المختارة.</summary>
        protected override string OutputTitle
        {
            get { return UiStrings.InventoryByStoreSummaryOutputTitle(); }
        }

        protected override string NoDataTitle
        {
            get { return UiStrings.InventoryByStoreSummaryNoDataTitle(); }
        }

        protected override string NoDataHint
        {
            get { return UiStrings.InventoryByStoreSummaryNoDataHint(); }
        }

        protected override string LoadFailedMessage
        {
            get { return UiStrings.InventoryByStoreSummaryLoadFailed(); }
        }

        /// <summary>
        /// Creates _costMethod, which OnFiltersReady, OnQueryBuilding and ResolveMethod's input all
        /// depend on, so this must run before them.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseStore(UiStrings.Store(), UiStrings.AllStores());
            bar.UseItemCategory(UiStrings.ItemCategory(), UiStrings.AllCategories());
            bar.UseItem(UiStrings.Item(), UiStrings.AllItems());

            _costMethod = ReportControlFactory.CreateComboBox();
            _costMethod.DisplayMemberPath = UiStrings.NameMember();
            _costMethod.ItemsSource = CostMethods;
            // The combo starts on FIFO, so a query built before any user choice still carries a
            // valid method id.
            _costMethod.SelectedItem = CostMethods[0];
            AutomationProperties.SetName(_costMethod, UiStrings.CostMethod());
            bar.AddCustomField(UiStrings.CostMethod(), _costMethod, 1.5, 190);
            bar.AddChoice(
                UiStrings.Columns(),
                UiStrings.ColumnsChoiceKey(),
                new[]
                {
                    ReportOptions.Item(UiStrings.StatementColumnsDefault(), UiStrings.StatementColumnsDefaultHint()),
                    ReportOptions.Item(UiStrings.StatementColumnsDetailed(), UiStrings.InventoryByStoreSummaryDetailedHint())
                },
                UiStrings.StatementColumnsDefault(),
                UiStrings.InventoryByStoreSummaryColumnsHint(),
                true);
            // Changing the column mode triggers ReloadIfLoaded, because the detailed flag is only
            // read in LoadData and the columns are rebuilt in ApplyResult. Changing the cost
            // method has no such handler.
            bar.ChoiceControl(UiStrings.Columns()).Changed += delegate { ReloadIfLoaded(); };
            // Each time a query is built, OnQueryBuilding copies the combo's current method id
            // into it.
            bar.QueryBuilding += OnQueryBuilding;
        }

        /// <summary>
        /// Restores the cost method from saved choices when one exists. A missing, unparsable or
        /// unknown id leaves the current selection as it is.
        /// </summary>
        protected override void OnFiltersReady()
        {
            try
            {
                if (Filters.SavedState != null
                    && Filters.SavedState.Choices.TryGetValue(UiStrings.CostMethodChoiceKey(), out var savedMethodIdText))
                {
                    var id = 0;
                    // Invariant parsing matches how OnQueryBuilding writes the id. For example, a
                    // saved "5" selects Last.
                    if (int.TryParse(savedMethodIdText, NumberStyles.Integer, Inv, out id))
                    {
                        var selected = CostMethods.FirstOrDefault(delegate(CostMethodOption option)
                        {
                            return option.Id == id;
                        });
                        if (selected != null)
                        {
                            _costMethod.SelectedItem = selected;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    UiStrings.StatementRestoreCostMethodFailed(),
                    UiStrings.InventoryByStoreSummaryScreenId(),
                    null,
                    MelroliaErrorCategory.Ui,
                    MelroliaErrorSeverity.Error);
            }
        }

        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = UiStrings.ItemCode(),
                CodeWidth = 112,
                CaptionHeader = UiStrings.Item(),
                CaptionMinWidth = 240
            };
            // The same grid is stored in _grid for ApplyResult and exposed as PrimaryGrid, so
            // BuildContent must run before any result is applied.
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Builds the whole result from the query alone. It reads no controls, so the cost method
        /// comes from the query's choices, not from the combo.
        /// </summary>
        protected override StockOnHandReportData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var result = new StockOnHandReportData
            {
                Detailed = string.Equals(
                    query.Choice(UiStrings.Columns(), UiStrings.StatementColumnsDefault()),
                    UiStrings.StatementColumnsDetailed(),
                    StringComparison.OrdinalIgnoreCase)
            };
            var method = ResolveMethod(query);
            result.CostMethodCaption = method.Name;
            var storeId = ReportQueryLookups.StoreId(query);
            var categoryId = ReportQueryLookups.ItemCategoryId(query);
            var unitId = ReportQueryLookups.ItemUnitId(query);

            var ops = new OpsInventoryReports();
            // Cancellation is checked before and after the database call and once per row, so a
            // superseded load stops without returning partial data.
            cancellationToken.ThrowIfCancellationRequested();
            // A lookup id of 0 or less becomes null, which means that filter is not applied. For
            // example, storeId 0 loads all stores.
            var dt = ops.GetStockOnHand(
                storeId > 0 ? (int?)storeId : null,
                categoryId > 0 ? (int?)categoryId : null,
                unitId > 0 ? (int?)unitId : null,
                method.Method);
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty table returns a result with no rows and no Total, which HasData
            // treats as no data.
            if (dt == null || dt.Rows.Count == 0)
            {
                return result;
            }

            // The returned flag controls both whether each row gets the measure-stock text and
            // whether CreateColumns adds its column.
            result.HasMeasure = MeasureStockText.Apply(
                dt,
                UiStrings.UnitIdField(),
                UiStrings.Accumulation(),
                UiStrings.StockAll());

            var amountRange = new List<decimal>();
            decimal grandStock = 0, grandCost = 0, grandCoverage = 0;
            foreach (DataRow row in dt.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Amount gives 0 for a missing column or an unconvertible value, so every sum
                // below keeps going over incomplete rows.
                var stock = Amount(row, UiStrings.Accumulation());
                var average = Amount(row, UiStrings.AvgCost());
                var daily = Amount(row, UiStrings.AccumulationAverageDaily());
                var cost = Amount(row, UiStrings.AccumulatedAvgCost());
                var coverage = Amount(row, UiStrings.CoverageDays());

                var leaf = new StatementRow(
                    StatementRowKind.Leaf,
                    TextOf(row, UiStrings.ItemCodeField()),
                    0);
                // The key joins unit id and store id, so the same item in two stores gets two
                // distinct keys. For example, unit 15 in store 3 gives "15", the separator, then
                // "3".
                leaf.Key = TextOf(row, UiStrings.UnitIdField()) + UiStrings.KeySeparator() + TextOf(row, UiStrings.StoreIdField());
                leaf.Code = TextOf(row, UiStrings.ItemNumberField());
                leaf
                    .Set(UiStrings.StoreNameField(), TextOf(row, UiStrings.StoreNameField()))
                    .Set(UiStrings.CategoryNameField(), TextOf(row, UiStrings.CategoryNameField()))
                    .Set(UiStrings.ItemNameField(), TextOf(row, UiStrings.ItemNameField()))
                    .Set(UiStrings.LastPurchaseDate(), TextOf(row, UiStrings.LastPurchaseDate()))
                    .Set(UiStrings.LastSaleDate(), TextOf(row, UiStrings.LastSaleDate()))
                    .Set(UiStrings.Accumulation(), stock)
                    .Set(UiStrings.AccumulationAverageDaily(), daily)
                    .Set(UiStrings.CoverageDays(), coverage);
                if (result.HasMeasure)
                {
                    leaf.Set(UiStrings.StockAll(), TextOf(row, UiStrings.StockAll()));
                }
                // Without cost permission, the cost cells are never set and cost values are kept
                // out of amountRange, so they cannot influence the number format.
                if (_canViewCost)
                {
                    leaf.Set(UiStrings.AvgCost(), average).Set(UiStrings.AccumulatedAvgCost(), cost);
                    amountRange.Add(average);
                    amountRange.Add(cost);
                    grandCost += cost;
                }

                result.Rows.Add(leaf);
                // Only quantity, coverage and permitted cost are totalled. Daily average and
                // average cost are not summed. For coverage, rows of 10 and 20 days total 30.
                grandStock += stock;
                grandCoverage += coverage;
                amountRange.Add(stock);
                amountRange.Add(daily);
                amountRange.Add(coverage);
            }

            // The grand row carries its own click-filter key. Its quantity and coverage are always
            // set, while accumulated cost is added only with permission.
            result.Total = new StatementRow(StatementRowKind.Grand, UiStrings.ItemCodeHeader(), 0)
            {
                Key = UiStrings.GrandClickFilterKey()
            };
            result.Total.Set(UiStrings.Accumulation(), grandStock).Set(UiStrings.CoverageDays(), grandCoverage);
            if (_canViewCost)
            {
                result.Total.Set(UiStrings.AccumulatedAvgCost(), grandCost);
            }
            // The format is chosen from every value collected across all rows, so one large
            // quantity or cost affects how every amount is shown.
            result.Format = ReportAmountFormat.ForValues(amountRange, null);

            return result;
        }

        /// <summary>
        /// Null or zero rows count as no data. The empty result from LoadData falls here.
        /// </summary>
        protected override bool HasData(StockOnHandReportData result)
        {
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, StockOnHandReportData result)
        {
            _grid.AmountFormat = result.Format;
            // Columns are rebuilt on every apply, because the detailed mode and the measure flag
            // can change between loads.
            _grid.SetColumns(CreateColumns(result.Detailed, result.HasMeasure));
            // The footer gets the grand row only when it exists and rows are present. Otherwise
            // null is passed.
            _grid.SetRows(result.Rows, result.Total != null && result.Rows.Count > 0 ? new[] { result.Total } : null);

            // For each filter chip, a selected id above 0 shows its name in the accent tone, and
            // otherwise the "all" label in neutral. The cost-method chip shows the caption
            // captured during the load.
            var chips = new List<ReportChip>
            {
                new ReportChip(
                    UiStrings.AnalysisDimensionStore(),
                    UiStrings.Store(),
                    ReportQueryLookups.StoreId(query) > 0 ? ReportQueryLookups.StoreName(query) : UiStrings.AllStores(),
                    ReportQueryLookups.StoreId(query) > 0 ? ReportChipTone.Accent : ReportChipTone.Neutral),
                new ReportChip(
                    UiStrings.AnalysisDimensionCategory(),
                    UiStrings.Category(),
                    ReportQueryLookups.ItemCategoryId(query) > 0 ? ReportQueryLookups.ItemCategoryName(query) : UiStrings.AllCategories(),
                    ReportQueryLookups.ItemCategoryId(query) > 0 ? ReportChipTone.Accent : ReportChipTone.Neutral),
                new ReportChip(
                    UiStrings.AnalysisDimensionItem(),
                    UiStrings.Item(),
                    ReportQueryLookups.ItemUnitId(query) > 0 ? ReportQueryLookups.ItemName(query) : UiStrings.AllItems(),
                    ReportQueryLookups.ItemUnitId(query) > 0 ? ReportChipTone.Accent : ReportChipTone.Neutral),
                new ReportChip(
                    UiStrings.CostMethodChipTitle(),
                    UiStrings.CostMethodCaption(),
                    result.CostMethodCaption,
                    ReportChipTone.Neutral),
                new ReportChip(
                    UiStrings.ResultsChipTitle(),
                    UiStrings.ResultsChipFilter(),
                    result.Rows.Count.ToString(UiStrings.CountFormat(), Inv),
                    ReportChipTone.Neutral)
            };
            // Without cost permission a warning chip is added, so the missing cost columns are
            // explained on screen.
            if (!_canViewCost)
            {
                chips.Add(new ReportChip(
                    UiStrings.Note(),
                    string.Empty,
                    UiStrings.AvgCostMissingChip(),
                    ReportChipTone.Warning));
            }
            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
            // The window title ends with the selected store's name, or the all-stores label when
            // no store filter is set.
            SetDynamicTitle(UiStrings.InventoryByStoreWindowTitle() + (ReportQueryLookups.StoreId(query) > 0
                ? ReportQueryLookups.StoreName(query)
                : UiStrings.AllStores()));
        }

        /// <summary>
        /// يهيّئ طلب الطباعة بالقالب التحليلي وصفحة أفقيّة.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base request may be null. Only a non-null one gets the analytical template and
            // landscape preference.
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// أعمدة <see cref="StatementGrid"/>: المخزن والتصنيف والصنف والكمية والمعدل اليومي وأيام التغطية ثابتة؛
        /// تاريخا الشراء والبيع في وضع التفصيل فقط؛ عمودا التكلفة بصلاحيّة التكلفة.
        /// </summary>
        private IEnumerable<ReportColumnDefinition> CreateColumns(bool detailed, bool hasMeasure)
        {
            yield return Column(
                UiStrings.StoreNameField(),
                UiStrings.Store(),
                132,
                96,
                1.2f);
            yield return Column(
                UiStrings.CategoryNameField(),
                UiStrings.Category(),
                132,
                96,
                1.2f);
            yield return Column(
                UiStrings.ItemNameField(),
                UiStrings.ItemName(),
                92,
                70,
                0.7f);
            if (detailed)
            {
                yield return Column(
                    UiStrings.LastPurchaseDate(),
                    UiStrings.LastPurchaseDateTitle(),
                    126,
                    92,
                    1f);
            }
            yield return ReportColumnDefinition.Amount(UiStrings.Accumulation(), UiStrings.Qty(), width: 112);
            if (hasMeasure)
            {
                yield return Column(
                    UiStrings.StockAll(),
                    MessageTexts.MeasureStockTitle(),
                    230,
                    150,
                    1.8f);
            }
            if (_canViewCost)
            {
                yield return ReportColumnDefinition.Amount(
                    UiStrings.AvgCost(),
                    UiStrings.AvgCostTitle(),
                    width: 130);
            }
            yield return ReportColumnDefinition.Amount(
                UiStrings.AccumulationAverageDaily(),
                UiStrings.AccumulationAverageDailyTitle(),
                width: 130);
            if (_canViewCost)
            {
                yield return ReportColumnDefinition.Amount(
                    UiStrings.AccumulatedAvgCost(),
                    UiStrings.AccumulatedAvgCostTitle(),
                    width: 136);
            }
            yield return ReportColumnDefinition.Amount(UiStrings.CoverageDays(), UiStrings.CoverageDaysTitle(), width: 142);
            if (detailed)
            {
                yield return Column(
                    UiStrings.LastSaleDate(),
                    UiStrings.LastSaleDateTitle(),
                    104,
                    80,
                    0.7f);
            }
        }

        /// <summary>
        /// Builds a text column. The print weight sets its share of printed width next to the fixed
        /// screen width and minimum width.
        /// </summary>
        private static ReportColumnDefinition Column(string key, string title, double width, double minWidth, float printWeight)
        {
            var column = new ReportColumnDefinition(key, title, ReportColumnKind.Text);
            column.Width = width;
            column.MinWidth = minWidth;
            column.PrintWeight = printWeight;
            return column;
        }

        /// <summary>
        /// Parses the method id from the query's choice. If parsing fails, id 6 (FIFO) is used, and
        /// an id not in the list also falls back to index 0, which is FIFO. For example, "3" gives
        /// Average, while "abc" or "9" give FIFO.
        /// </summary>
        private static CostMethodOption ResolveMethod(ReportQuery query)
        {
            var id = 0;
            if (!int.TryParse(
                    query.Choice(UiStrings.CostMethodChoiceKey(), UiStrings.CostMethodSelectionToken()),
                    NumberStyles.Integer,
                    Inv,
                    out id))
            {
                id = 6;
            }
            return CostMethods.FirstOrDefault(delegate(CostMethodOption option)
            {
                return option.Id == id;
            }) ?? CostMethods[0];
        }

        private void OnQueryBuilding(ReportQueryBuilder query)
        {
            // A null or unexpected selection falls back to FIFO, so the query always carries an id
            // that ResolveMethod can find.
            var selected = _costMethod.SelectedItem as CostMethodOption ?? CostMethods[0];
            // The id is written with the invariant culture, matching the invariant parsing in
            // ResolveMethod and OnFiltersReady.
            query.Choices[UiStrings.CostMethodChoiceKey()] = selected.Id.ToString(Inv);
            // An empty caption is stored for this choice. The shown method name comes from the
            // CostMethodChip instead.
            query.ChoiceCaptions[UiStrings.CostMethodChoiceKey()] = string.Empty;
        }

        /// <summary>
        /// A missing column or a DBNull value gives an empty string. Other values are converted
        /// with the invariant culture, so dates and numbers come out in the same text whatever the
        /// machine's culture.
        /// </summary>
        private static string TextOf(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(row[column], Inv) ?? string.Empty;
        }

        /// <summary>
        /// A missing column gives 0, and a value that ToDecimal returns as null also becomes 0.
        /// </summary>
        private static decimal Amount(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column))
            {
                return 0;
            }
            return ReportAmountFormat.ToDecimal(row[column]).GetValueOrDefault();
        }

        private sealed class CostMethodOption
        {
            public int Id;
            public string Name;
            public CostMethod Method;

            /// <summary>
            /// Returns Name, so any place that turns an option into text shows the localised method
            /// name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }

    /// <summary>نتائج كشف: الصفوف وصف الإجمالي وتنسيق المبالغ.</summary>
    internal sealed class StatementData
    {
        /// <summary>
        /// The list object is fixed, so callers fill it in place. Total stays null until a caller
        /// sets it.
        /// </summary>
        public readonly List<StatementRow> Rows = new List<StatementRow>();
        public StatementRow Total;
        public ReportAmountFormat Format = ReportAmountFormat.FromDecimals(2, true, true);
    }
}
