/*
 * Builds a sales summary screen in which each row comes from one row of the table returned by
 * OpsInventoryReports.GetSalesByUser, filtered by date range, document type, payment mode and
 * user. ConfigureFilters reads the cost and profit permissions and builds the filter bar.
 * OnQueryBuilding then copies both combo selections into the query as an id and a display name.
 * LoadData turns each fetched row into a StatementRow and sums a grand total, and ApplyResult
 * pushes columns, rows, total, chips and a dated title to the grid. The ShowInventory, ShowCost
 * and ShowProfit flags set in LoadData decide which columns appear, both on screen and in
 * BuildPrintColumns for printing.
 */
using App;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Resources;
using Localization2;
using SalesStatements;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>Cash-vs-credit sales mix per salesman, filtered by document type and payment mode.</summary>
    public sealed class FrmCashVsCreditWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey => MelroliaReportIds.ReportCashVsCredit;
        protected override string TitleText => MelroliaReportTextDefinitions.CashVsCreditWindowTitle;

        /// <summary>
        /// Each call returns a new CashVsCreditSummaryReport bound to this host and to the
        /// permissions passed in.
        /// </summary>
        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
            => new CashVsCreditSummaryReport(this, permissions);
    }
}

namespace SalesStatements
{
    /// <summary>
    /// Report surface whose StatementData result carries the rows, the grand total, the amount
    /// format and the column-visibility flags from LoadData through to ApplyResult and printing.
    /// </summary>
    internal sealed class CashVsCreditSurface : ReportSurfaceBase<StatementData>
    {
        /// <summary>
        /// The plain keys hold the selected id, which LoadData reads and ConfigureFilters restores
        /// from saved state; the ".name" keys hold display text used only by BuildSubtitle.
        /// </summary>
        private const string KeyType = "invtype";
        private const string KeyTypeName = "invtype.name";
        private const string KeyPayType = "paytype";
        private const string KeyPayTypeName = "paytype.name";

        /// <summary>
        /// Invoice type ids offered in the type combo, in this order; ReportFormatHelper supplies
        /// each display name.
        /// </summary>
        private static readonly int[] TypeScope = { 1, 3, 7 };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Assigned in BuildContent, and the combos in ConfigureFilters; ApplyResult and
        /// OnQueryBuilding rely on those having run first.
        /// </summary>
        private StatementGrid _grid = null!;
        private ComboBox _type = null!;
        private ComboBox _payType = null!;

        /// <summary>
        /// Set by ConfigureFilters and read by LoadData, so filters must be configured before the
        /// first load or both stay false and cost/profit are hidden.
        /// </summary>
        private bool _canViewCost;
        private bool _canViewProfit;

        public CashVsCreditSurface(MelroliaReportHost site, ReportPermissions permissions)
            : base(site, permissions, MelroliaReportTextDefinitions.CashVsCreditFilePrefix,
                   MelroliaReportTextDefinitions.CashVsCreditTitle)
        {
        }

        protected override string NoDataTitle => MelroliaReportTextDefinitions.NoDataTitle;
        protected override string NoDataHint => MelroliaReportTextDefinitions.NoDataHint;
        protected override string LoadFailedMessage
            => MelroliaReportTextDefinitions.CashVsCreditLoadFailedMessage;

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // ReportKey is passed as both identifiers; the results land directly in the two
            // permission fields.
            MelroliaReportCostGuard.ReadScreenPermission(ReportKey, ReportKey,
                out _canViewCost, out _canViewProfit);

            bar.UseFiscalYear(MelroliaReportTextDefinitions.FiscalYearLabel)
               .UseDateRange(ReportDateMode.Range);

            // Both combos get weight 1 and width 190 in the bar, beside the fiscal-year,
            // date-range and user filters.
            _type = ReportHelpers4.CreateComboBox(MelroliaReportTextDefinitions.TypeLabel, ItemsInvoiceTypeSel());
            bar.AddCustomField(MelroliaReportTextDefinitions.TypeLabel, _type, 1d, 190d);
            _payType = ReportHelpers4.CreateComboBox(MelroliaReportTextDefinitions.PayModeLabel, ItemsPayModeSel());
            bar.AddCustomField(MelroliaReportTextDefinitions.PayModeLabel, _payType, 1d, 190d);
            bar.UseUser(MelroliaReportTextDefinitions.SalesmanColumn, MelroliaReportTextDefinitions.AllUsersOption);

            // Restores the last type and pay-mode choice from the bar's saved state under the same
            // keys that OnQueryBuilding writes.
            var saved = bar.SavedState;
            ReportHelpers4.SelectChoice(_type, saved, KeyType);
            ReportHelpers4.SelectChoice(_payType, saved, KeyPayType);
            // From here on every query the bar builds gets the two combo choices attached.
            bar.QueryBuilding += OnQueryBuilding;
        }

        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = UiStrings.NoHeader(),
                CodeWidth = 54,
                CaptionHeader = MelroliaReportTextDefinitions.SalesmanColumn,
                CaptionMinWidth = 200
            };
            // Every row is a level-0 leaf, so there is nothing to drill into.
            _grid.ShowDrillColumn = false;
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override StatementData LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Cost/profit columns are shown only when the company manages inventory.
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            // Profit needs both the cost and the profit permission: with inventory visible, cost
            // allowed and profit denied, only the cost column appears; with inventory hidden,
            // neither does.
            var result = new StatementData
            {
                ShowInventory = inventoryVisible,
                ShowCost = inventoryVisible && _canViewCost,
                ShowProfit = inventoryVisible && _canViewCost && _canViewProfit
            };

            var service = new OpsInventoryReports();
            // A type or pay mode left unselected, or no user chosen, is passed as whatever
            // GetQueryChoiceId and ToNullableId return for an empty choice.
            DataTable table = service.GetSalesByUser(
                query.DateFrom, query.DateTo,
                ReportHelpers4.GetQueryChoiceId(query, KeyType), ReportHelpers4.GetQueryChoiceId(query, KeyPayType),
                ReportHelpers4.ToNullableId(ReportQueryLookups.UserId(query)));

            // Checked after the fetch so a cancel during it stops before row processing; a null or
            // empty table returns rows-empty data with Total null, which HasData reports as no
            // data.
            cancellationToken.ThrowIfCancellationRequested();
            if (table == null || table.Rows.Count == 0)
                return result;

            // Collects only the displayed money values (area, net and, when shown, cost and
            // profit) so the shared format fits them; invoice counts are left out.
            var moneyValues = new List<decimal>();
            decimal sumInvoices = 0m, sumArea = 0m, sumNet = 0m, sumCost = 0m, sumProfit = 0m;
            int index = 0;
            foreach (DataRow row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // One-based running number shown in the code column: the third table row gets Code
                // "3", in table order.
                index++;
                decimal invoices = ReportHelpers4.GetDecimalValue(row, MelroliaReportTextDefinitions.InvoicesField);
                decimal area = ReportHelpers4.GetDecimalValue(row, MelroliaReportTextDefinitions.AreaField);
                decimal net = ReportHelpers4.GetDecimalValue(row, MelroliaReportTextDefinitions.NetAmountField);
                decimal cost = ReportHelpers4.GetDecimalValue(row, MelroliaReportTextDefinitions.CostField);
                decimal profit = ReportHelpers4.GetDecimalValue(row, MelroliaReportTextDefinitions.ProfitField);

                // The caption comes from the row's document-type name alias and the key from its
                // id alias.
                var r = new StatementRow(StatementRowKind.Leaf,
                    ReportHelpers4.GetStringValue(row, MelroliaReportTextDefinitions.DocumentTypeNameAlias),
                    level: 0)
                {
                    Key = ReportHelpers4.GetStringValue(row, MelroliaReportTextDefinitions.DocumentTypeIdAlias),
                    Code = index.ToString(Inv)
                };
                r.Set(MelroliaReportTextDefinitions.InvoicesField, invoices)
                 .Set(MelroliaReportTextDefinitions.AreaField, area)
                 .Set(MelroliaReportTextDefinitions.NetAmountField, net);
                if (result.ShowCost) r.Set(MelroliaReportTextDefinitions.CostField, cost);
                if (result.ShowProfit) r.Set(MelroliaReportTextDefinitions.ProfitField, profit);
                result.Rows.Add(r);
                // Cost and profit are summed even when hidden, but the total only receives them
                // under the same flags as the rows.
                sumInvoices += invoices; sumArea += area; sumNet += net; sumCost += cost; sumProfit += profit;
                // Area is added whatever ShowInventory is, although its column is shown only when
                // it is true.
                moneyValues.Add(area);
                moneyValues.Add(net);
                if (result.ShowCost) moneyValues.Add(cost);
                if (result.ShowProfit) moneyValues.Add(profit);
            }

            // The format is chosen from all collected values together, so every amount column and
            // the total share one format.
            result.Format = ReportAmountFormat.ForValues(moneyValues);
            // Grand-kind total row with a fixed key, filled below from the running sums.
            result.Total = new StatementRow(StatementRowKind.Grand,
                UiStrings.ItemCodeHeader(), level: 0)
            {
                Key = MelroliaReportTextDefinitions.GrandKey
            };
            result.Total.Set(MelroliaReportTextDefinitions.InvoicesField, sumInvoices)
                        .Set(MelroliaReportTextDefinitions.AreaField, sumArea)
                        .Set(MelroliaReportTextDefinitions.NetAmountField, sumNet);
            if (result.ShowCost) result.Total.Set(MelroliaReportTextDefinitions.CostField, sumCost);
            if (result.ShowProfit) result.Total.Set(MelroliaReportTextDefinitions.ProfitField, sumProfit);
            return result;
        }

        /// <summary>
        /// A null result yields null &gt; 0, which is false, so null and empty both count as no
        /// data.
        /// </summary>
        protected override bool HasData(StatementData result) => result?.Rows.Count > 0;

        protected override void ApplyResult(ReportQuery query, StatementData result)
        {
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(BuildColumns(result));
            // The total is passed as a single footer row only when there are rows and a total
            // exists; otherwise no footer is set.
            _grid.SetRows(result.Rows,
                result.Rows.Count > 0 && result.Total != null ? new[] { result.Total } : null);
            var chips = query.BuildChips().ToList();
            // When inventory is on but cost is not permitted, a warning chip is added beside the
            // query's own filter chips.
            if (result.ShowInventory && !result.ShowCost)
                chips.Add(new ReportChip(MelroliaReportTextDefinitions.CostLabel, string.Empty,
                    MelroliaReportTextDefinitions.ServiceCompanyCostNote, ReportChipTone.Warning,
                    MelroliaReportTextDefinitions.ServiceCompanyCostTooltip));
            SetChips(chips);
            // The title is the prefix, then both range dates in the fixed date format with
            // invariant culture, joined by the separator.
            SetDynamicTitle($"{MelroliaReportTextDefinitions.CashVsCreditTitlePrefix}{query.DateFrom.ToString(MelroliaReportTextDefinitions.DateFormat, Inv)}{MelroliaReportTextDefinitions.DateSeparator}{query.DateTo.ToString(MelroliaReportTextDefinitions.DateFormat, Inv)}");
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
            => new DelegateReportPrintBuilder(BuildXtraReport);

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The analytical template and portrait preference are applied only when the base
            // returns a request; a null request is returned unchanged.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = false;
            }
            return request!;
        }

        /// <summary>
        /// Column order is invoices, area, net, cost, profit; area, cost and profit follow the same
        /// flags LoadData used for the rows and total.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns(StatementData result)
        {
            yield return ReportColumnDefinition.Integer(MelroliaReportTextDefinitions.InvoicesField,
                MelroliaReportTextDefinitions.InvoicesCountLabel, 110d);
            if (result.ShowInventory)
                yield return ReportColumnDefinition.Amount(MelroliaReportTextDefinitions.AreaField,
                    MelroliaReportTextDefinitions.AreaLabel, null, 110d);
            yield return ReportColumnDefinition.Amount(MelroliaReportTextDefinitions.NetAmountField,
                MelroliaReportTextDefinitions.NetAmountLabel, null, 130d);
            if (result.ShowCost)
                yield return ReportColumnDefinition.Amount(MelroliaReportTextDefinitions.CostField,
                    MelroliaReportTextDefinitions.CostFieldLabel, null, 120d);
            if (result.ShowProfit)
                yield return ReportColumnDefinition.Amount(MelroliaReportTextDefinitions.ProfitField,
                    MelroliaReportTextDefinitions.ProfitFieldLabel, null, 130d);
        }

        // ---- printing ---------------------------------------------------

        private XtraReport BuildXtraReport(ReportOutputRequest request, ReportPrintSettings settings)
        {
            // A payload that is not StatementData, a missing query or an empty row list all throw
            // with the no-print-data message.
            var result = request.Payload as StatementData;
            var query = request.Query;
            if (result == null || query == null || result.Rows.Count == 0)
                throw new InvalidOperationException(MelroliaReportTextDefinitions.NoPrintDataMessage);

            var columns = BuildPrintColumns(result);
            // An Official template setting maps to the Official layout and every other setting to
            // Business.
            return new StandardGridPrintExportService().CreateReport(
                ReportHelpers4.CreateReportContext(MelroliaReportTextDefinitions.CashVsCreditFilePrefix,
                    OutputTitle, BuildSubtitle(query), query, false, null),
                ReportHelpers4.BuildStatementTable(result.Rows, columns),
                columns,
                settings.Template == MelroliaPrintTemplate.Official
                    ? StandardGridPrintExportService.ReportTemplate.Official
                    : StandardGridPrintExportService.ReportTemplate.Business);
        }

        private static List<StandardGridPrintExportService.GridColumnDefinition> BuildPrintColumns(StatementData result)
        {
            // Adds a running-number column (width 50) and a caption column titled with the
            // salesman label before the same optional columns as the screen; area uses the
            // quantity format and money columns the base money format.
            var columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers4.CreateIntegerColumn(50d),
                ReportHelpers4.CreateColumn(MelroliaReportTextDefinitions.CaptionField,
                    MelroliaReportTextDefinitions.SalesmanColumn, StandardGridPrintExportService.ColumnDataType.Text,
                    160d, HorzAlignment.Near, null),
                ReportHelpers4.CreateColumn(MelroliaReportTextDefinitions.InvoicesField,
                    MelroliaReportTextDefinitions.InvoicesCountLabel, StandardGridPrintExportService.ColumnDataType.Integer,
                    110d, HorzAlignment.Far, MelroliaReportTextDefinitions.WholeNumberFormat)
            };
            if (result.ShowInventory)
                columns.Add(ReportHelpers4.CreateColumn(MelroliaReportTextDefinitions.AreaField,
                    MelroliaReportTextDefinitions.AreaLabel, StandardGridPrintExportService.ColumnDataType.Number,
                    110d, HorzAlignment.Far, MelroliaReportTextDefinitions.QuantityNumberFormat));
            columns.Add(ReportHelpers4.CreateColumn(MelroliaReportTextDefinitions.NetAmountField,
                MelroliaReportTextDefinitions.NetAmountLabel, StandardGridPrintExportService.ColumnDataType.Amount,
                130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            if (result.ShowCost)
                columns.Add(ReportHelpers4.CreateColumn(MelroliaReportTextDefinitions.CostField,
                    MelroliaReportTextDefinitions.CostFieldLabel, StandardGridPrintExportService.ColumnDataType.Amount,
                    120d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            if (result.ShowProfit)
                columns.Add(ReportHelpers4.CreateColumn(MelroliaReportTextDefinitions.ProfitField,
                    MelroliaReportTextDefinitions.ProfitFieldLabel, StandardGridPrintExportService.ColumnDataType.Amount,
                    130d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            return columns;
        }

        // ---- helpers ----------------------------------------------------

        private static string BuildSubtitle(ReportQuery query)
        {
            // Only non-blank parts are kept: with a user and a pay mode but no type, the result is
            // the salesman label plus the user, then the separator, then the pay-mode label plus
            // its name.
            var parts = new List<string>();
            string user = ReportQueryLookups.UserName(query);
            string type = query.Choice(KeyTypeName, string.Empty);
            string payType = query.Choice(KeyPayTypeName, string.Empty);
            if (!string.IsNullOrWhiteSpace(user))
                parts.Add(MelroliaReportTextDefinitions.SalesmanLabel + user);
            if (!string.IsNullOrWhiteSpace(type)) parts.Add(MelroliaReportTextDefinitions.TypeSubtitleLabel + type);
            if (!string.IsNullOrWhiteSpace(payType)) parts.Add(MelroliaReportTextDefinitions.PayModeSubtitleLabel + payType);
            return string.Join(MelroliaReportTextDefinitions.SubtitleSeparator, parts);
        }

        private void OnQueryBuilding(ReportQueryBuilder builder)
        {
            // Stores each combo's selected id under the plain key and its name under the ".name"
            // key; the label names the choice in the query.
            ReportHelpers4.StoreComboChoice(builder, _type, KeyType, KeyTypeName, MelroliaReportTextDefinitions.TypeLabel);
            ReportHelpers4.StoreComboChoice(builder, _payType, KeyPayType, KeyPayTypeName, MelroliaReportTextDefinitions.PayModeLabel);
        }

        private static IEnumerable<NamedItem> ItemsInvoiceTypeSel()
        {
            foreach (int typeId in TypeScope)
                yield return new NamedItem(typeId, ReportFormatHelper.GetInvoiceTypeName(typeId, null));
        }

        private static IEnumerable<NamedItem> ItemsPayModeSel()
        {
            // Pay modes 0 to 5 inclusive, six entries, each named by ReportFormatHelper.
            for (int payMode = 0; payMode <= 5; payMode++)
                yield return new NamedItem(payMode, ReportFormatHelper.GetPayTypeName(payMode, null));
        }
    }
}
