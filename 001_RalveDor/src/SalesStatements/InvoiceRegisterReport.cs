/*
 * Builds an invoice register screen. The filter controls feed a ReportQuery, and LoadData turns
 * the rows from OpsInventoryReports.GetInvoicesRegister into a StatementSummary of leaf rows plus
 * one grand-total row. ApplyResult then pushes that summary into the on-screen grid, the chips and
 * the title. The same summary later travels as the output request payload to CreateReport, which
 * builds a parallel column list for StandardGridPrintExportService. Inventory, cost and profit
 * visibility come from MelroliaBusinessTypeService and from the permission flags read in
 * ConfigureFilters, and are fixed into the summary so screen, totals and print agree.
 * ConfigureFilters and BuildContent create the controls that OnQueryBuilding and ApplyResult later
 * read, so they must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DevExpress.XtraReports.UI;
using DevExpress.Utils;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;

namespace SalesStatements
{
    /// <summary>
    /// سجل الفواتير + فلاتر متقدمة + مجاميع + مطبوعات.
    /// </summary>
    internal sealed class InvoiceRegisterReport : ReportSurfaceBase<StatementSummary>
    {
        /// <summary>
        /// Created in BuildContent; ApplyResult dereferences it, so it is null until the content
        /// has been built.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// Invoice type and pay type selectors. ConfigureFilters restores their saved selection,
        /// and OnQueryBuilding copies the current selection into each query.
        /// </summary>
        private ComboBox _type;
        private ComboBox _payType;
        /// <summary>
        /// Filled by ConfigureFilters from the screen permission. They default to false, so if
        /// LoadData runs before that call, cost and profit stay hidden.
        /// </summary>
        private bool _canViewCost;
        private bool _canViewProfit;

        private const string KeyType = "invtype";
        private const string KeyTypeName = "invtype.name";
        private const string KeyPayType = "paytype";
        private const string KeyPayTypeName = "paytype.name";
        private const string KeyView = "view";
        private const string ViewBrief = "brief";
        private const string ViewFull = "full";

        /// <summary>
        /// Hands the host, the permission set and two localized strings through to the base
        /// surface; no state is set here.
        /// </summary>
        public InvoiceRegisterReport(MelroliaReportHost host, ReportPermissions permissions) : base(host, permissions, Localization2.UiStrings.ahi(), Localization2.UiStrings.Ddl())
        {
        }

        protected override string NoDataTitle
        {
            get { return Localization2.UiStrings.Jak(); }
        }

        protected override string NoDataHint
        {
            // The empty-result hint differs depending on whether inventory and warehouses are
            // visible for the business type.
            get { return MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible() ? Localization2.UiStrings.Jal() : Localization2.UiStrings.JaL(); }
        }

        protected override string LoadFailedMessage
        {
            get { return Localization2.UiStrings.JaM(); }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Reads both permission flags up front. LoadData later combines them with inventory
            // visibility, so profit can only show when cost can.
            MelroliaReportCostGuard.ReadScreenPermission(ReportKey, ReportKey, out _canViewCost, out _canViewProfit);
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            // Fiscal year and date range are registered first; LoadData and the dynamic title read
            // the resulting DateFrom and DateTo.
            bar.UseFiscalYear(Localization2.UiStrings.HJ())
                .UseDateRange(ReportDateMode.Range, null);

            // The list holds type IDs 0 to 7, eight items built by InvoiceTypeItems.
            _type = ReportHelpers4.CreateComboBox(Localization2.UiStrings.DCn(), InvoiceTypeItems());
            bar.AddCustomField(Localization2.UiStrings.DCn(), _type, 1d, 190d);

            _payType = ReportHelpers4.CreateComboBox(Localization2.UiStrings.Zt(), PayTypeItems());
            bar.AddCustomField(Localization2.UiStrings.Zt(), _payType, 1d, 190d);

            bar.UseUser(Localization2.UiStrings.aXN(), Localization2.UiStrings.czv());
            // The store filter is only added when inventory is visible, and LoadData also ignores
            // any store ID in that case.
            if (inventoryVisible)
            {
                bar.UseStore(Localization2.UiStrings.XK(), Localization2.UiStrings.cVV());
            }
            // This choice drives Detailed in LoadData. Its default value is Jam, and only a value
            // equal to izn (ignoring case) switches to the full layout.
            bar.UseAccount(Localization2.UiStrings.DdG(), Localization2.UiStrings.IDa(), false)
                .AddChoice(Localization2.UiStrings.HU(), Localization2.UiStrings.izm(), new[] { ReportOptions.Item(Localization2.UiStrings.Jam(), Localization2.UiStrings.JaN()), ReportOptions.Item(Localization2.UiStrings.izn(), Localization2.UiStrings.Frw()) }, Localization2.UiStrings.Jam(), inventoryVisible ? Localization2.UiStrings.JaO() : Localization2.UiStrings.Jan(), true);

            // Saved selections are restored under the Jao and JaP keys, the same IDs LoadData
            // reads back with GetQueryChoiceId.
            var saved = bar.SavedState;
            ReportHelpers4.SelectChoice(_type, saved, Localization2.UiStrings.Jao());
            ReportHelpers4.SelectChoice(_payType, saved, Localization2.UiStrings.JaP());

            // Lets OnQueryBuilding write the combo selections and the view caption into each query
            // as it is built.
            bar.QueryBuilding += OnQueryBuilding;
        }

        protected override UIElement BuildContent()
        {
            // Sorting is on, and the code column is narrow because it only holds the running row
            // number assigned in LoadData.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = Localization2.UiStrings.NoHeader(),
                CodeWidth = 54,
                CaptionHeader = Localization2.UiStrings.DdG(),
                CaptionMinWidth = 200
            };
            _grid.ShowDrillColumn = false;
            // Registers the grid as the surface's primary grid before returning it as the content.
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Runs the register query and shapes the summary. It reads the query and the two
        /// permission fields but touches no controls.
        /// </summary>
        protected override StatementSummary LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            // ShowProfit needs inventory, cost permission and profit permission together. For
            // example, a user with profit permission but no cost permission sees neither column.
            var result = new StatementSummary
            {
                Detailed = string.Equals(query.Choice(Localization2.UiStrings.HU(), Localization2.UiStrings.Jam()), Localization2.UiStrings.izn(), StringComparison.OrdinalIgnoreCase),
                ShowInventory = inventoryVisible,
                ShowCost = inventoryVisible && _canViewCost,
                ShowProfit = inventoryVisible && _canViewCost && _canViewProfit
            };

            var svc = new OpsInventoryReports();
            DateTime from = query.DateFrom;
            DateTime to = query.DateTo;
            int? typeId = ReportHelpers4.GetQueryChoiceId(query, Localization2.UiStrings.Jao());
            int? payTypeId = ReportHelpers4.GetQueryChoiceId(query, Localization2.UiStrings.JaP());
            int? userId = ReportHelpers4.ToNullableId(ReportQueryLookups.UserId(query));
            // When inventory is hidden the store is forced to null, so a saved store selection
            // cannot narrow the register.
            int? storeId = inventoryVisible ? ReportHelpers4.ToNullableId(ReportQueryLookups.StoreId(query)) : null;
            int? accountId = ReportHelpers4.ToNullableId(query.AccountId);

            // Every filter ID is nullable; a null goes to the service for any filter left empty.
            DataTable invoices = svc.GetInvoicesRegister(from, to, typeId, payTypeId, userId, storeId, accountId);

            // Cancellation is checked once after the database call and again for each row, so a
            // cancelled load throws instead of returning a partial summary.
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty table returns the summary with no rows and no Total, which HasData
            // then treats as no data.
            if (invoices == null || invoices.Rows.Count == 0)
            {
                return result;
            }

            // Collects every amount that will be displayed, so that ReportAmountFormat.ForValues
            // can pick one format for the whole grid.
            var amounts = new List<decimal>();
            decimal totalCost = 0m;
            decimal totalInstall = 0m;
            decimal totalOpen = 0m;
            decimal totalShip = 0m;
            int code = 0;

            foreach (DataRow row in invoices.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Code is a 1-based running position: the first row gets "1" and the third gets
                // "3", regardless of later sorting.
                code++;
                decimal invoiceTotalCost = ReportHelpers4.GetDecimalValue(row, Localization2.UiStrings.cuD());
                decimal invoiceTotal = ReportHelpers4.GetDecimalValue(row, Localization2.UiStrings.czR());
                decimal invoiceAlloc = ReportHelpers4.GetDecimalValue(row, Localization2.UiStrings.ma());
                decimal invoiceProfit = ReportHelpers4.GetDecimalValue(row, Localization2.UiStrings.ckF());
                decimal invoiceShip = ReportHelpers4.GetDecimalValue(row, Localization2.UiStrings.ng());
                decimal invoiceLanded = ReportHelpers4.GetDecimalValue(row, Localization2.UiStrings.aAj());

                // Each invoice becomes a leaf row at level 0, captioned from the aa field and
                // keyed by the mG field.
                var invoice = new StatementRow(StatementRowKind.Leaf,
                    ReportHelpers4.GetStringValue(row, Localization2.UiStrings.aa()), 0)
                {
                    Key = ReportHelpers4.GetStringValue(row, Localization2.UiStrings.mG()),
                    Code = code.ToString(Inv)
                };
                invoice.Set(Localization2.UiStrings.mr(), ReportHelpers4.GetDateValue(row, Localization2.UiStrings.mr()))
                    .Set(Localization2.UiStrings.mi(), ReportHelpers4.GetStringValue(row, Localization2.UiStrings.mi()))
                    .Set(Localization2.UiStrings.mn(), ReportHelpers4.GetStringValue(row, Localization2.UiStrings.mn()))
                    .Set(Localization2.UiStrings.mP(), ReportHelpers4.GetStringValue(row, Localization2.UiStrings.mP()))
                    .Set(Localization2.UiStrings.Xo(), ReportHelpers4.GetStringValue(row, Localization2.UiStrings.Xo()))
                    .Set(Localization2.UiStrings.tr(), ReportHelpers4.GetStringValue(row, Localization2.UiStrings.tr()))
                    .Set(Localization2.UiStrings.Ddg(), ReportHelpers4.GetRoundedInt(row, Localization2.UiStrings.Ddg()))
                    .Set(Localization2.UiStrings.cuD(), invoiceTotalCost)
                    .Set(Localization2.UiStrings.czR(), invoiceTotal)
                    .Set(Localization2.UiStrings.ng(), invoiceShip)
                    .Set(Localization2.UiStrings.aAj(), invoiceLanded);
                // Alloc and profit are written to the row only when permitted, so hidden values
                // never enter the row data.
                if (result.ShowCost)
                {
                    invoice.Set(Localization2.UiStrings.ma(), invoiceAlloc);
                }
                if (result.ShowProfit)
                {
                    invoice.Set(Localization2.UiStrings.ckF(), invoiceProfit);
                }
                result.Rows.Add(invoice);

                // Totals accumulate for every row whether or not their columns are shown; they
                // reach Total below only when permitted.
                totalCost += invoiceTotalCost;
                totalInstall += invoiceTotal;
                totalOpen += invoiceAlloc;
                totalShip += invoiceProfit;

                // Four amounts always go into the list, plus alloc and profit when allowed. For
                // example, three rows with cost permission but not profit permission add 15
                // values.
                amounts.Add(invoiceTotal);
                amounts.Add(invoiceShip);
                amounts.Add(invoiceLanded);
                amounts.Add(invoiceTotalCost);
                if (result.ShowCost)
                {
                    amounts.Add(invoiceAlloc);
                }
                if (result.ShowProfit)
                {
                    amounts.Add(invoiceProfit);
                }
            }

            // InvoiceCount mirrors the row count and controls the count chip in ApplyResult.
            result.InvoiceCount = result.Rows.Count;
            result.Format = ReportAmountFormat.ForValues(amounts);
            // The grand-total caption depends on inventory visibility, and only the totals set
            // below appear on it.
            result.Total = new StatementRow(StatementRowKind.Grand, result.ShowInventory ? Localization2.UiStrings.JaQ() : Localization2.UiStrings.Jap())
            {
                Key = Localization2.UiStrings.gXY()
            };
            result.Total.Set(Localization2.UiStrings.cuD(), totalCost)
                .Set(Localization2.UiStrings.czR(), totalInstall);
            if (result.ShowCost)
            {
                result.Total.Set(Localization2.UiStrings.ma(), totalOpen);
            }
            if (result.ShowProfit)
            {
                result.Total.Set(Localization2.UiStrings.ckF(), totalShip);
            }

            return result;
        }

        protected override bool HasData(StatementSummary result)
        {
            // A null summary or one without rows counts as no data.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, StatementSummary result)
        {
            // Format is set before columns and rows, so amount cells use the format computed from
            // the loaded values.
            _grid.AmountFormat = result.Format;
            _grid.SetColumns(BuildColumns(result));
            // The footer total is passed only when there are rows and a Total exists; otherwise
            // null is passed.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 && result.Total != null ? new[] { result.Total } : null);

            // Starts from the chips the query describes, then appends report-specific ones.
            var chips = query.BuildChips().ToList();
            if (result.InvoiceCount > 0)
            {
                chips.Add(new ReportChip(Localization2.UiStrings.CjF(), Localization2.UiStrings.czw(), result.InvoiceCount.ToString(Localization2.UiStrings.Csb(), Inv), ReportChipTone.Info));
            }
            // Warns when inventory is shown but cost permission is missing, since the cost and
            // profit columns are then dropped.
            if (result.ShowInventory && !result.ShowCost)
            {
                chips.Add(new ReportChip(Localization2.UiStrings.uJ(), string.Empty, Localization2.UiStrings.Jaq(), ReportChipTone.Warning, Localization2.UiStrings.JaR()));
            }
            SetChips(chips);

            // Dates are formatted with the invariant culture, so the title does not change with
            // the thread culture.
            SetDynamicTitle(Localization2.UiStrings.Jar() + query.DateFrom.ToString(Localization2.UiStrings.gv(), Inv) + Localization2.UiStrings.aYe() + query.DateTo.ToString(Localization2.UiStrings.gv(), Inv));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            // Printing and export go through CreateReport; the second argument is null.
            return new DelegateReportPrintBuilder(CreateReport, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            // The base may return null. Only a non-null request gets the analytical template and
            // the landscape default.
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// Column order mirrors the fields set in LoadData. For example, the brief view without
        /// inventory gives 7 columns, while the full view with inventory, cost and profit gives 13.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> BuildColumns(StatementSummary result)
        {
            yield return ReportColumnDefinition.Date(Localization2.UiStrings.mr(), Localization2.UiStrings.wf(), 100);
            yield return Col(Localization2.UiStrings.mi(), Localization2.UiStrings.ys(), 112, 90, 1.24f);
            yield return Col(Localization2.UiStrings.mn(), Localization2.UiStrings.DCn(), 112, 90, 1.24f);
            yield return Col(Localization2.UiStrings.mP(), Localization2.UiStrings.Zt(), 104, 84, 1.16f);
            // Store, user and the Ddg integer column appear only in the full view, and the store
            // column also needs inventory.
            if (result.Detailed)
            {
                if (result.ShowInventory)
                {
                    yield return Col(Localization2.UiStrings.Xo(), Localization2.UiStrings.XK(), 120, 90, 1.33f);
                }
                yield return Col(Localization2.UiStrings.tr(), Localization2.UiStrings.aXN(), 120, 90, 1.33f);
                yield return ReportColumnDefinition.Integer(Localization2.UiStrings.Ddg(), Localization2.UiStrings.DDU(), 88);
            }
            if (result.ShowInventory)
            {
                yield return ReportColumnDefinition.Amount(Localization2.UiStrings.cuD(), Localization2.UiStrings.Xj(), null, 104);
            }
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.czR(), Localization2.UiStrings.DdH(), null, 132);
            // Alloc and profit need both the full view and the matching permission flag.
            if (result.Detailed && result.ShowCost)
            {
                yield return ReportColumnDefinition.Amount(Localization2.UiStrings.ma(), Localization2.UiStrings.DDD(), null, 128);
            }
            if (result.Detailed && result.ShowProfit)
            {
                yield return ReportColumnDefinition.Amount(Localization2.UiStrings.ckF(), Localization2.UiStrings.bQL(), null, 128);
            }
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.ng(), Localization2.UiStrings.Yq(), null, 124);
            yield return ReportColumnDefinition.Amount(Localization2.UiStrings.aAj(), Localization2.UiStrings.YR(), null, 124);
        }

        /// <summary>
        /// Shared helper for text columns; the weight sets each column's share of the width when
        /// printing.
        /// </summary>
        private static ReportColumnDefinition Col(string field, string caption, double width, double minWidth, float weight)
        {
            return new ReportColumnDefinition(field, caption, ReportColumnKind.Text)
            {
                Width = width,
                MinWidth = minWidth,
                PrintWeight = weight
            };
        }

        /// <summary>
        /// Print-side counterpart of BuildColumns with the same conditions. It starts with a
        /// 50-wide integer column and an iVy caption column, so it always has two more columns than
        /// the screen list, from 9 up to 15.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> BuildGridColumns(StatementSummary result)
        {
            var columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                ReportHelpers4.CreateIntegerColumn(50d),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.mr(), Localization2.UiStrings.wf(), StandardGridPrintExportService.ColumnDataType.Date, 100d, HorzAlignment.Center, null),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.mi(), Localization2.UiStrings.ys(), StandardGridPrintExportService.ColumnDataType.Text, 112d, HorzAlignment.Center, null),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.mn(), Localization2.UiStrings.DCn(), StandardGridPrintExportService.ColumnDataType.Text, 112d, HorzAlignment.Center, null),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.mP(), Localization2.UiStrings.Zt(), StandardGridPrintExportService.ColumnDataType.Text, 104d, HorzAlignment.Center, null),
                ReportHelpers4.CreateColumn(Localization2.UiStrings.iVy(), Localization2.UiStrings.DdG(), StandardGridPrintExportService.ColumnDataType.Text, 200d, HorzAlignment.Near, null)
            };
            if (result.Detailed)
            {
                if (result.ShowInventory)
                {
                    columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.Xo(), Localization2.UiStrings.XK(), StandardGridPrintExportService.ColumnDataType.Text, 120d, HorzAlignment.Center, null));
                }
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.tr(), Localization2.UiStrings.aXN(), StandardGridPrintExportService.ColumnDataType.Text, 120d, HorzAlignment.Center, null));
                // The integer and cost columns use their own explicit formats, while money columns
                // share MelroliaMoneyPrint.BaseColumnFormat.
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.Ddg(), Localization2.UiStrings.DDU(), StandardGridPrintExportService.ColumnDataType.Integer, 88d, HorzAlignment.Center, Localization2.UiStrings.clw()));
            }
            if (result.ShowInventory)
            {
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.cuD(), Localization2.UiStrings.Xj(), StandardGridPrintExportService.ColumnDataType.Number, 104d, HorzAlignment.Far, Localization2.UiStrings.bEG()));
            }
            columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.czR(), Localization2.UiStrings.DdH(), StandardGridPrintExportService.ColumnDataType.Amount, 132d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            if (result.Detailed && result.ShowCost)
            {
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.ma(), Localization2.UiStrings.DDD(), StandardGridPrintExportService.ColumnDataType.Amount, 128d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            }
            if (result.Detailed && result.ShowProfit)
            {
                columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.ckF(), Localization2.UiStrings.bQL(), StandardGridPrintExportService.ColumnDataType.Amount, 128d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            }
            columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.ng(), Localization2.UiStrings.Yq(), StandardGridPrintExportService.ColumnDataType.Amount, 124d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            columns.Add(ReportHelpers4.CreateColumn(Localization2.UiStrings.aAj(), Localization2.UiStrings.YR(), StandardGridPrintExportService.ColumnDataType.Amount, 124d, HorzAlignment.Far, MelroliaMoneyPrint.BaseColumnFormat));
            return columns;
        }

        /// <summary>
        /// Builds the filter description for printed output. It reads the JaS and Jas choices, the
        /// keys OnQueryBuilding passes to StoreComboChoice, rather than numeric IDs.
        /// </summary>
        private static string BuildCriteria(ReportQuery query)
        {
            bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            var parts = new List<string>();
            string type = query.Choice(Localization2.UiStrings.JaS(), string.Empty);
            string payType = query.Choice(Localization2.UiStrings.Jas(), string.Empty);
            string user = ReportQueryLookups.UserName(query);
            string store = inventoryVisible ? ReportQueryLookups.StoreName(query) : string.Empty;
            // Each filled filter adds a prefixed part. With no filters and no account, the join
            // yields an empty string.
            if (!string.IsNullOrWhiteSpace(type)) { parts.Add(Localization2.UiStrings.Dcy() + type); }
            if (!string.IsNullOrWhiteSpace(payType)) { parts.Add(Localization2.UiStrings.DDo() + payType); }
            if (!string.IsNullOrWhiteSpace(user)) { parts.Add(Localization2.UiStrings.bJF() + user); }
            if (!string.IsNullOrWhiteSpace(store)) { parts.Add(Localization2.UiStrings.cuJ() + store); }
            // The account appears only for a positive ID, so zero or a negative ID means no
            // account filter.
            if (query.AccountId > 0) { parts.Add(Localization2.UiStrings.Dai() + query.AccountName); }
            return string.Join(Localization2.UiStrings.LB(), parts);
        }

        private static IEnumerable<NamedItem> InvoiceTypeItems()
        {
            // Produces eight items, IDs 0 to 7, named by GetInvoiceTypeName.
            for (int typeId = 0; typeId <= 7; typeId++)
            {
                yield return new NamedItem(typeId, App.ReportFormatHelper.GetInvoiceTypeName(typeId, null));
            }
        }

        private static IEnumerable<NamedItem> PayTypeItems()
        {
            // Produces six items, IDs 0 to 5, named by GetPayTypeName.
            for (int payTypeId = 0; payTypeId <= 5; payTypeId++)
            {
                yield return new NamedItem(payTypeId, App.ReportFormatHelper.GetPayTypeName(payTypeId, null));
            }
        }

        /// <summary>
        /// Invariant culture used for row codes, the count chip and the title dates.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private void OnQueryBuilding(ReportQueryBuilder query)
        {
            // Writes each combo selection under its ID key plus a second key, which BuildCriteria
            // later reads back for the printed criteria.
            ReportHelpers4.StoreComboChoice(query, _type, Localization2.UiStrings.Jao(), Localization2.UiStrings.JaS(), Localization2.UiStrings.DCn());
            ReportHelpers4.StoreComboChoice(query, _payType, Localization2.UiStrings.JaP(), Localization2.UiStrings.Jas(), Localization2.UiStrings.Zt());
            // Falls back to Jam when the view choice is absent, matching the default LoadData
            // uses.
            string view = query.Choices.ContainsKey(Localization2.UiStrings.HU()) ? query.Choices[Localization2.UiStrings.HU()] : Localization2.UiStrings.Jam();
            // Only the full view gets a caption; the brief view gets an empty one.
            query.ChoiceCaptions[Localization2.UiStrings.HU()] = string.Equals(view, Localization2.UiStrings.izn(), StringComparison.OrdinalIgnoreCase) ? Localization2.UiStrings.JaT() : string.Empty;
        }

        private XtraReport CreateReport(ReportOutputRequest request, ReportPrintSettings settings)
        {
            // The payload is the summary from LoadData; any other payload type becomes null
            // through the as cast.
            StatementSummary result = request.Payload as StatementSummary;
            ReportQuery query = request.Query;
            // Refuses to build a report when there is no summary, no query or no rows, by throwing
            // InvalidOperationException.
            if (result == null || query == null || result.Rows.Count == 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.Jat());
            }

            List<StandardGridPrintExportService.GridColumnDefinition> columns = BuildGridColumns(result);
            var service = new StandardGridPrintExportService();

            // The Official print template maps to the official layout, and any other template
            // prints as executive.
            return service.CreateReport(ReportHelpers4.CreateReportContext(
                Localization2.UiStrings.ahi(),
                OutputTitle,
                BuildCriteria(query),
                query,
                true,
                null), ReportHelpers4.BuildStatementTable(result.Rows, columns), columns, settings.Template == MelroliaPrintTemplate.Official ? StandardGridPrintExportService.ReportTemplate.Official : StandardGridPrintExportService.ReportTemplate.Executive);
        }
    }
}
