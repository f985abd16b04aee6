/*
 * Loads item movement lookups and one item unit's dashboard figures on the thread pool, turning
 * report DataTables into DTOs and totals. LoadLookupsAsync builds the item list and the store and
 * category options, and puts an Id 0 "all" entry at the head of each option list. LoadAsync checks
 * the request on the caller's thread, then runs the kardex, stock, profit and expiry queries one
 * after another. It sums report columns with GetDecimal and derives unit cost, margin percent and
 * days since the last movement. It also builds measure text when the unit has measure data, and
 * the helpers turn missing columns or DBNull into zero, empty or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.AppReports.Inventory;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Items
{
    /// <summary>
    /// حمل بيانات لوحة حركات الصنف في مهمة خلفية منفصلة.
    /// يعتمد على الإجماليات التي يرجعها التقرير مباشرة ولا يعيد حساب المجاميع في الواجهة.
    /// </summary>
    public sealed class ItemMovementDashboardService
    {
        public Task<ItemMovementLookupsDto> LoadLookupsAsync(CancellationToken token)
        {
            // Passing the token to Task.Run cancels the task if the token is already cancelled
            // before it starts, and the checks inside stop the work between the loads.
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                var objItem = new Item();
                DataTable items = objItem.Data_Get_ItemsForMovements();
                DataTable stores = RalveDor.Classes.DaqiqLookupCacheService.GetStores();
                DataTable categories = RalveDor.Classes.DaqiqLookupCacheService.GetItemCategories();

                token.ThrowIfCancellationRequested();

                return new ItemMovementLookupsDto
                {
                    Items = ToItems(items),
                    Stores = ToOptions(stores, nameof(Item.Col.Item_Store_Id), nameof(Item.Col.STORE_NAME), "جميع المخازن"),
                    Categories = ToOptions(categories, nameof(Item.Col.IC_Id), nameof(Item.Col.IC_Name), "جميع المجموعات")
                };
            }, token);
        }

        public Task<ItemMovementDashboardResult> LoadAsync(ItemMovementRequest request, CancellationToken token)
        {
            // These checks run before Task.Run, so a null request, a non-positive ItemUnitId or
            // reversed dates throw from LoadAsync itself instead of faulting the returned task.
            if (request == null)
                throw new ArgumentNullException("request");
            if (request.ItemUnitId <= 0)
                throw new InvalidOperationException("تعذر تحديد وحدة الصنف");
            // Only the date parts are compared, so a DateTo earlier in the day than DateFrom on
            // the same date still passes.
            if (request.DateTo.Date < request.DateFrom.Date)
                throw new InvalidOperationException("تاريخ النهاية سابق لتاريخ البداية");

            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                var reports = new RalveDor.Classes.OpsInventoryReports();
                // A non-positive StoreId is passed as null, matching the Id 0 "all" option from
                // ToOptions; the next two calls treat CategoryId the same way.
                DataTable movements = reports.GetItemKardex_ByTransactions(
                    request.DateFrom.Date,
                    request.DateTo.Date,
                    request.ItemUnitId,
                    request.StoreId <= 0 ? (int?)null : request.StoreId);
                token.ThrowIfCancellationRequested();

                DataTable stock = reports.GetStockOnHand(
                    request.StoreId <= 0 ? (int?)null : request.StoreId,
                    request.CategoryId <= 0 ? (int?)null : request.CategoryId,
                    request.ItemUnitId);
                token.ThrowIfCancellationRequested();

                DataTable profit = reports.GetMostProfitableItems(
                    request.DateFrom.Date,
                    request.DateTo.Date,
                    request.StoreId <= 0 ? (int?)null : request.StoreId,
                    request.CategoryId <= 0 ? (int?)null : request.CategoryId,
                    request.ItemUnitId);
                token.ThrowIfCancellationRequested();

                // The expiry filter gets StoreId and CategoryId unchanged rather than mapped to
                // null, and it asks for positive balances only with a page size of 500. No
                // cancellation check follows this load.
                var expiryPage = new ItemExpiryBatchesService().LoadPage(new ItemExpiryBatchFilter
                {
                    ItemUnitId = request.ItemUnitId,
                    StoreId = request.StoreId,
                    CategoryId = request.CategoryId,
                    AlertDays = request.ExpiryAlertDays,
                    OnlyPositiveBalance = true,
                    PageSize = 500
                });

                // Sums Sb_CurrentQty over every stock row, so rows for the same unit in several
                // stores add up to one quantity.
                decimal currentQuantity = GetDecimal(stock, nameof(Item.Col.Sb_CurrentQty));
                string measureShort = string.Empty;
                string measureText = string.Empty;

                var measureInfo = RalveDor.AppClasses.Items.Measure.MeasureItemService.GetByItemUnit(request.ItemUnitId);
                if (measureInfo != null)
                {
                    var unit = measureInfo.FindUnit(request.ItemUnitId);
                    // A missing unit or a non-positive factor falls back to 1. For example, 3
                    // units with factor 12 give a base quantity of 36, which feeds both measure
                    // strings.
                    decimal factor = unit == null || unit.Factor <= 0 ? 1 : unit.Factor;
                    decimal baseQty = currentQuantity * factor;
                    measureShort = RalveDor.AppClasses.Items.Measure.MeasureCalculator
                        .FormatMeasure(measureInfo.CoveredFromBase(baseQty), measureInfo.Kind);
                    measureText = RalveDor.AppClasses.Items.Measure.MeasureStockText.Text(measureInfo, baseQty);
                    // Apply is called with the movement table and the qty_text and factor_text
                    // column names only when measure data exists for the unit.
                    RalveDor.AppClasses.Items.Measure.MeasureStockText.Apply(
                        movements, nameof(Item.Col.IUN_Id), "qty_text", "factor_text");
                }

                decimal inventoryValue = GetDecimal(stock, nameof(Item.Col.Sb_Sum2));
                decimal soldQuantity = GetDecimal(profit, nameof(Item.Col.Qty));
                decimal salesValue = GetDecimal(profit, nameof(Item.Col.SalesValue));
                decimal costOfSales = GetDecimal(profit, nameof(Item.Col.CostValue));
                decimal grossMargin = GetDecimal(profit, nameof(Item.Col.NetRevenueValue));

                var lastMovementDate = GetLastMovementDate(
                    movements,
                    nameof(Item.Col.Invoice_Date));
                // Unit cost and margin percent guard against division by zero. Inventory value
                // 1500 over quantity 30 gives a unit cost of 50, and a margin of 200 on sales of
                // 800 gives 25 percent. Days since last movement compares dates only, so a
                // movement today gives 0 and a later date gives a negative count. A null movement
                // table becomes an empty table named "Empty", and a null expiry page becomes a new
                // one.
                return new ItemMovementDashboardResult
                {
                    Movements = movements ?? new DataTable("Empty"),
                    CurrentQuantity = currentQuantity,
                    InventoryValue = inventoryValue,
                    CurrentUnitCost = currentQuantity == 0 ? 0 : inventoryValue / currentQuantity,
                    SoldQuantity = soldQuantity,
                    SalesValue = salesValue,
                    CostOfSales = costOfSales,
                    GrossMargin = grossMargin,
                    MarginPercent = salesValue == 0 ? 0 : grossMargin / salesValue * 100m,
                    LastMovementDate = lastMovementDate,
                    DaysSinceLastMovement = lastMovementDate.HasValue ? (DateTime.Today - lastMovementDate.Value.Date).Days : (int?)null,
                    ImagePath = RalveDor.MelroliaItemImageService.GetImagePath(request.ItemId),
                    Expiry = expiryPage ?? new ItemExpiryBatchPage(),
                    CurrentMeasureShort = measureShort,
                    CurrentMeasureText = measureText
                };
            }, token);
        }

        private static IReadOnlyList<ItemMovementLookupDto> ToItems(DataTable table)
        {
            if (table == null)
                return new List<ItemMovementLookupDto>();

            // Rows whose IUN_Id is missing, DBNull or not positive get Id 0 and are dropped.
            return table.AsEnumerable()
                .Select(r => new ItemMovementLookupDto
                {
                    Id = ReadInt(r, nameof(Item.Col.IUN_Id)),
                    ItemId = ReadInt(r, nameof(Item.Col.Item_Id)),
                    Code = ReadText(r, nameof(Item.Col.Item_No)),
                    Name = ReadText(r, nameof(Item.Col.Item_Name)),
                    Barcode = ReadText(r, nameof(Item.Col.Item_Barcode)),
                    UnitName = ReadText(r, nameof(Item.Col.NU_Name))
                })
                .Where(x => x.Id > 0)
                .ToList();
        }

        private static IReadOnlyList<ItemMovementLookupOption> ToOptions(DataTable table, string id, string name, string allText)
        {
            // The Id 0 "all" entry always comes first, even when the table is null.
            var result = new List<ItemMovementLookupOption>
            {
                new ItemMovementLookupOption { Id = 0, Name = allText }
            };

            if (table != null)
            {
                result.AddRange(table.AsEnumerable()
                    .Select(r => new ItemMovementLookupOption
                    {
                        Id = ReadInt(r, id),
                        Name = ReadText(r, name)
                    })
                    .Where(x => x.Id > 0));
            }

            return result;
        }

        private static decimal GetDecimal(DataTable table, string column)
        {
            if (table == null || !table.Columns.Contains(column))
                return 0m;
            // Adds up the column across all rows and counts DBNull as zero. A null table or a
            // missing column gives 0, so absent report figures show as zero.
            return table.AsEnumerable().Sum(r => r[column] == DBNull.Value ? 0m : Convert.ToDecimal(r[column], CultureInfo.InvariantCulture));
        }

        private static DateTime? GetLastMovementDate(DataTable table, string column)
        {
            if (table == null || !table.Columns.Contains(column))
                return null;
            // DBNull dates are skipped and the latest remaining date wins; null is returned when
            // no dates remain.
            var dates = table.AsEnumerable()
                .Where(r => r[column] != DBNull.Value)
                .Select(r => Convert.ToDateTime(r[column], CultureInfo.InvariantCulture))
                .ToList();
            if (!dates.Any())
                return null;
            return dates.Max();
        }

        private static int ReadInt(DataRow row, string column)
        {
            // A missing column or DBNull gives 0, which the Id > 0 filters in the callers then
            // drop.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value
                ? Convert.ToInt32(row[column], CultureInfo.InvariantCulture)
                : 0;
        }

        private static string ReadText(DataRow row, string column)
        {
            // Text uses the current culture, unlike the invariant culture used for numbers and
            // dates; a missing column or DBNull gives an empty string.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value
                ? Convert.ToString(row[column], CultureInfo.CurrentCulture)
                : string.Empty;
        }
    }
}
