using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// Item movement report surface of FrmItemMovementWpfHost: period and item-unit filters, the
    /// movements read through ItemMovementDashboardService.
    /// </summary>
    internal sealed class ItemMovementSurface : ReportSurfaceBase<ItemMovementDashboardResult>
    {
        private const string KeyItemUnit = "itemunit";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly ItemMovementDashboardService _service = new ItemMovementDashboardService();
        private ReportLookupPicker _item;
        private DataGrid _grid;

        public int InitialItemId { get; set; }
        public int InitialItemUnitId { get; set; }
        public int InitialStoreId { get; set; }

        public ItemMovementSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, FrmItemMovementWpfHost.ScreenPermissionKey, nameof(ItemMovementSurface))
        {
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseDateRange(ReportDateMode.Range);
            _item = new ReportLookupPicker(nameof(KeyItemUnit), nameof(KeyItemUnit));
            bar.AddCustomField(nameof(KeyItemUnit), _item, 2, 260);
            // Runs as each query is built; the selected id goes in as an invariant-culture string
            // that LoadData reads back.
            bar.QueryBuilding += query => query.Choices[KeyItemUnit] = _item.SelectedId.ToString(Inv);
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // ConfigureAwait(true) resumes on the captured context, so SetResult below runs where
            // the picker was created.
            ItemMovementLookupsDto lookups = await _service.LoadLookupsAsync(LifetimeToken).ConfigureAwait(true);
            // The await can finish after the surface has closed; returning then leaves the picker
            // untouched.
            if (IsClosed) return;
            var items = lookups.Items.Select(i => new ReportLookupItem(i.Id, i.Name, i.Code)).ToList();
            _item.SetResult(ReportLookupResult.Loaded(items), InitialItemUnitId);
        }

        protected override UIElement BuildContent()
        {
            _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
            return _grid;
        }

        protected override ItemMovementDashboardResult LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // A missing or non-numeric choice leaves itemUnitId at 0, because TryParse writes 0 on
            // failure; the request then carries unit id 0.
            int.TryParse(query.Choice(KeyItemUnit, "0"), NumberStyles.Integer, Inv, out int itemUnitId);
            var request = new ItemMovementRequest { ItemUnitId = itemUnitId, StoreId = InitialStoreId, DateFrom = query.DateFrom, DateTo = query.DateTo };
            return _service.LoadAsync(request, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// False for a null result, a null table or a table with zero rows.
        /// </summary>
        protected override bool HasData(ItemMovementDashboardResult result) => result?.Movements != null && result.Movements.Rows.Count > 0;

        protected override void ApplyResult(ReportQuery query, ItemMovementDashboardResult result)
        {
            _grid.ItemsSource = result?.Movements?.DefaultView;
        }
    }
}
