/*
 * Builds a sales statement report from a query: it loads item lines into a SalesStatementSurface
 * payload, shows them in a sortable grid, and can print or export them. ConfigureFilters runs
 * first. It reads the cost and profit permissions, builds the filter bar, and fills the query from
 * custom controls on each QueryBuilding event. LoadData then turns each returned DataRow into a
 * leaf StatementRow and keeps running totals split by operation type. It ends the payload with
 * sales, returns and grand summary rows. ApplyResult sets up columns, chips, validation and title
 * from that payload, and BuildPrintStatement maps the same rows onto a fixed print column set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using DevExpress.XtraReports.UI;
using UiStrings = Localization2.UiStrings;

namespace SalesStatements
{
    /// <summary>
    /// Native sales statement: item lines of the sales and return invoices in the period,
    /// with sales, returns and grand summaries. Cost and profit columns follow the
    /// screen permission.
    /// </summary>
    internal sealed class SalesStatementReport : ReportSurfaceBase<SalesStatementSurface>
    {
        /// <summary>
        /// Keys for the values this report stores in and reads back from the query's choices and
        /// toggles. The same key must be used on both sides, or a filter silently falls back to its
        /// default.
        /// </summary>
        private const string KeyPayType = "paytype";
        private const string KeyPayTypeName = "paytype.name";
        private const string KeySearch = "search";
        private const string KeyIncludeReturns = "incReturns";
        private const string KeyOnlyReturns = "onlyReturns";
        private const string KeyIncludeGifts = "incGifts";
        private const string KeyView = "view";
        /// <summary>
        /// The two values of the view choice. They are compared with OrdinalIgnoreCase, and
        /// anything other than ViewFull counts as the brief view.
        /// </summary>
        private const string ViewBrief = "brief";
        private const string ViewFull = "full";

        /// <summary>
        /// Controls created in BuildContent and ConfigureFilters. The handlers and SyncNetBounds
        /// check the toggle boxes for null, because ToggleBox may not return one.
        /// </summary>
        private StatementGrid _grid;
        private ComboBox _payType;
        private TextBox _search;
        private CheckBox _includeReturns;
        private CheckBox _onlyReturns;
        /// <summary>
        /// Set only by ReadScreenPermission in ConfigureFilters and read by LoadData. Until then
        /// both are false, so cost and profit stay hidden.
        /// </summary>
        private bool _canViewCost;
        private bool _canViewProfit;

        protected override string NoDataTitle => UiStrings.JaU();
        protected override string NoDataHint => UiStrings.Jau();
        protected override string LoadFailedMessage => UiStrings.JaV();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public SalesStatementReport(
            MelroliaReportHost host,
            ReportPermissions permissions)
            : base(
                host,
                permissions,
                UiStrings.ahK(),
                UiStrings.ahk())
        {
        }

        protected override UIElement BuildContent()
        {
            // Code holds a running row number, so it gets a narrow fixed column. The caption
            // column carries the item code text and needs a minimum width.
            _grid = new StatementGrid
            {
                AllowSorting = true,
                CodeHeader = UiStrings.NoHeader(),
                CodeWidth = 54,
                CaptionHeader = UiStrings.DescriptionHeader(),
                CaptionMinWidth = 220
            };
            _grid.ShowDrillColumn = false;
            // The base class is given this grid as its primary grid; it is also the only content
            // element.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override SalesStatementSurface LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // Profit is shown only when both the cost and the profit permissions are granted.
            // Detailed is true only for a case-insensitive match of "full"; a missing view choice
            // defaults to brief.
            SalesStatementSurface payload = new SalesStatementSurface
            {
                Detailed = string.Equals(query.Choice(KeyView, ViewBrief), ViewFull, StringComparison.OrdinalIgnoreCase),
                ShowCost = _canViewCost,
                ShowProfit = _canViewCost && _canViewProfit
            };
            bool onlyReturns = query.Toggle(KeyOnlyReturns, false);
            // Only-returns forces returns to be included, whatever the include toggle says, so the
            // data call never gets onlyReturns true with includeReturns false. This matches the
            // check box lock in SyncNetBounds.
            bool includeReturns = onlyReturns || query.Toggle(KeyIncludeReturns, true);
            bool includeGifts = query.Toggle(KeyIncludeGifts, true);
            string search = query.Choice(KeySearch, string.Empty);

            // The item filter argument is always null here. A blank or whitespace search is passed
            // as null, not as an empty string.
            DataTable data = new OpsInventoryReports().GetSalesStatementEx(
                query.DateFrom,
                query.DateTo,
                ReportHelpers4.ToNullableId(ReportQueryLookups.StoreId(query)),
                ReportHelpers4.ToNullableId(query.AccountId),
                ReportHelpers4.ToNullableId(ReportQueryLookups.UserId(query)),
                ReportHelpers4.GetQueryChoiceId(query, KeyPayType),
                ReportHelpers4.ToNullableId(ReportQueryLookups.ItemCategoryId(query)),
                default(int?),
                string.IsNullOrWhiteSpace(search) ? null : search,
                includeReturns,
                onlyReturns,
                includeGifts);

            // Checked once after the possibly long data call and again on each row, so a cancelled
            // load stops before any payload is returned.
            cancellationToken.ThrowIfCancellationRequested();

            // With no rows, the payload has no Rows and no Summary entries. HasData then reports
            // false and ApplyResult passes null summaries to the grid.
            if (data == null || data.Rows.Count == 0)
            {
                return payload;
            }

            // The quantity, discount and total columns may be absent from the result. Each flag
            // picks the preferred field when present and otherwise the older field name, decided
            // once for the whole table, not per row.
            bool hasStatementQuantity = data.Columns.Contains(UiStrings.DCm());
            bool hasStatementDiscount = data.Columns.Contains(UiStrings.DCP());
            bool hasStatementTotal = data.Columns.Contains(UiStrings.DCp());
            // Sets of distinct item and invoice ids, so an item or invoice that appears on many
            // lines counts once in ItemCount and InvoiceCount.
            HashSet<int> items = new HashSet<int>();
            HashSet<int> invoices = new HashSet<int>();
            // Every displayed numeric value is collected here so one amount format can be chosen
            // for the whole statement.
            List<decimal> amounts = new List<decimal>();
            decimal totalQuantity = 0;
            decimal totalExtraQuantity = 0;
            decimal salesQuantity = 0;
            decimal returnQuantity = 0;
            decimal salesTotal = 0;
            decimal returnTotal = 0;
            decimal salesDiscount = 0;
            decimal returnDiscount = 0;
            decimal totalCost = 0;
            decimal totalProfit = 0;
            int index = 0;

            foreach (DataRow row in data.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Incremented before use, so the first line gets code "1" and the codes follow
                // data order, not any sort applied later in the grid.
                index++;
                int item = ReportHelpers4.GetRoundedInt(row, UiStrings.UnitIdField());
                int head = ReportHelpers4.GetRoundedInt(row, UiStrings.mG());
                // Ids of zero or below are not counted, so rows without an item or invoice id
                // don't add an empty entry to either count.
                if (item > 0)
                {
                    items.Add(item);
                }
                if (head > 0)
                {
                    invoices.Add(head);
                }

                int operationType = ReportHelpers4.GetRoundedInt(row, UiStrings.mO());
                // Operation types 1 and 7 count toward the sales summary and type 3 toward the
                // returns summary. A row of any other type still adds to the grand quantity, cost
                // and profit and to the displayed rows, but to neither split summary.
                bool isSale = operationType == 1 || operationType == 7;
                bool isReturn = operationType == 3;
                decimal quantity = ReportHelpers4.GetDecimalValue(row, hasStatementQuantity ? UiStrings.DCm() : UiStrings.QuantityField());
                decimal extraQuantity = ReportHelpers4.GetDecimalValue(row, UiStrings.DCw());
                decimal price = ReportHelpers4.GetDecimalValue(row, UiStrings.PriceField());
                decimal discount = hasStatementDiscount ? ReportHelpers4.GetDecimalValue(row, UiStrings.DCP()) : ReportHelpers4.GetDecimalValue(row, UiStrings.DiscountField());
                decimal total = hasStatementTotal ? ReportHelpers4.GetDecimalValue(row, UiStrings.DCp()) : ReportHelpers4.GetDecimalValue(row, UiStrings.TotalField());
                decimal cost = ReportHelpers4.GetDecimalValue(row, UiStrings.DCq());
                decimal profit = ReportHelpers4.GetDecimalValue(row, UiStrings.CrW());

                // The item code becomes the row caption at level 0. Key comes from a separate
                // field and Code is overwritten with the running index.
                StatementRow line = new StatementRow(StatementRowKind.Leaf, ReportHelpers4.GetStringValue(row, UiStrings.ItemCodeField()), 0)
                {
                    Key = ReportHelpers4.GetStringValue(row, UiStrings.adF()),
                    Code = index.ToString(Inv)
                };
                // Quantity, discount and total are always stored under the preferred field names,
                // whichever source column was read, so the grid and summaries use one set of field
                // names.
                line.Set(UiStrings.cuq(), ReportHelpers4.GetDateValue(row, UiStrings.cuq()))
                    .Set(UiStrings.mi(), ReportHelpers4.GetStringValue(row, UiStrings.mi()))
                    .Set(UiStrings.mn(), ReportHelpers4.GetStringValue(row, UiStrings.mn()))
                    .Set(UiStrings.mP(), ReportHelpers4.GetStringValue(row, UiStrings.mP()))
                    .Set(UiStrings.aa(), ReportHelpers4.GetStringValue(row, UiStrings.aa()))
                    .Set(UiStrings.mj(), ReportHelpers4.GetStringValue(row, UiStrings.mj()))
                    .Set(UiStrings.ac(), ReportHelpers4.GetStringValue(row, UiStrings.ac()))
                    .Set(UiStrings.iW(), ReportHelpers4.GetStringValue(row, UiStrings.iW()))
                    .Set(UiStrings.Xo(), ReportHelpers4.GetStringValue(row, UiStrings.Xo()))
                    .Set(UiStrings.tr(), ReportHelpers4.GetStringValue(row, UiStrings.tr()))
                    .Set(UiStrings.MZ(), ReportHelpers4.GetStringValue(row, UiStrings.MZ()))
                    .Set(UiStrings.ItemNameField(), ReportHelpers4.GetStringValue(row, UiStrings.ItemNameField()))
                    .Set(UiStrings.mf(), ReportHelpers4.GetStringValue(row, UiStrings.mf()))
                    .Set(UiStrings.DCm(), quantity)
                    .Set(UiStrings.DCw(), extraQuantity)
                    .Set(UiStrings.PriceField(), price)
                    .Set(UiStrings.DCP(), discount)
                    .Set(UiStrings.DCp(), total)
                    .Set(UiStrings.HA(), ReportHelpers4.GetStringValue(row, UiStrings.HA()));
                // Cost and profit are set on the row only when visible, so they aren't there to
                // display or export unless permitted. Both are still added to the totals below.
                if (payload.ShowCost)
                {
                    line.Set(UiStrings.DCq(), cost);
                }
                if (payload.ShowProfit)
                {
                    line.Set(UiStrings.CrW(), profit);
                }
                payload.Rows.Add(line);

                totalQuantity += quantity;
                totalExtraQuantity += extraQuantity;
                if (isSale)
                {
                    // Sales sums take quantity, total and discount as they are.
                    salesQuantity += quantity;
                    salesTotal += total;
                    salesDiscount += discount;
                }
                else if (isReturn)
                {
                    returnQuantity += quantity;
                    // Return total and discount are negated as they are summed. For example, a
                    // return line with total -30 adds 30 to returnTotal, and sales of 100 then
                    // give a net total of 70.
                    returnTotal += -total;
                    returnDiscount += -discount;
                }
                // Cost and profit are summed for every row whatever its type. This makes the grand
                // figures and NetMargin cover sales, returns and any other operation.
                totalCost += cost;
                totalProfit += profit;
                amounts.Add(quantity);
                amounts.Add(extraQuantity);
                amounts.Add(price);
                amounts.Add(discount);
                amounts.Add(total);
                // Hidden cost and profit values are left out so they cannot change the chosen
                // number format.
                if (payload.ShowCost)
                {
                    amounts.Add(cost);
                }
                if (payload.ShowProfit)
                {
                    amounts.Add(profit);
                }
            }

            // Net discount and total subtract the positive return sums from sales. Grand quantity
            // is the plain sum of all row quantities, with no subtraction.
            decimal netDiscount = salesDiscount - returnDiscount;
            decimal netTotal = salesTotal - returnTotal;
            payload.ItemCount = items.Count;
            payload.InvoiceCount = invoices.Count;
            // NetMargin keeps the total profit even when profit is hidden; ApplyResult checks
            // ShowProfit before using it.
            payload.NetMargin = totalProfit;
            payload.Format = ReportAmountFormat.ForValues(amounts, null);

            // The sales and returns summary rows carry only quantity, discount and total. Their
            // other amount cells stay empty.
            StatementRow salesTotals = new StatementRow(StatementRowKind.Total, UiStrings.agg(), 0)
            {
                Key = UiStrings.JaZ()
            };
            salesTotals.Set(UiStrings.DCm(), salesQuantity)
                .Set(UiStrings.DCP(), salesDiscount)
                .Set(UiStrings.DCp(), salesTotal);
            payload.Summary.Add(salesTotals);

            StatementRow returnTotals = new StatementRow(StatementRowKind.Total, UiStrings.DAe(), 0)
            {
                Key = UiStrings.Jaz()
            };
            returnTotals.Set(UiStrings.DCm(), returnQuantity)
                .Set(UiStrings.DCP(), returnDiscount)
                .Set(UiStrings.DCp(), returnTotal);
            payload.Summary.Add(returnTotals);

            // The grand row adds extra quantity and, if permitted, cost and profit. Summary order
            // is sales, returns, grand.
            StatementRow totals = new StatementRow(StatementRowKind.Grand, UiStrings.aAB(), 0)
            {
                Key = UiStrings.izc()
            };
            totals.Set(UiStrings.DCm(), totalQuantity)
                .Set(UiStrings.DCw(), totalExtraQuantity)
                .Set(UiStrings.DCP(), netDiscount)
                .Set(UiStrings.DCp(), netTotal);
            if (payload.ShowCost)
            {
                totals.Set(UiStrings.DCq(), totalCost);
            }
            if (payload.ShowProfit)
            {
                totals.Set(UiStrings.CrW(), totalProfit);
            }
            payload.Summary.Add(totals);
            return payload;
        }

        /// <summary>
        /// A null payload or one without rows counts as no data, so the base class can show the
        /// no-data title and hint.
        /// </summary>
        protected override bool HasData(SalesStatementSurface payload) => payload != null && payload.Rows.Count > 0;

        protected override void ApplyResult(ReportQuery query, SalesStatementSurface payload)
        {
            // The format is applied before columns and rows, so amount cells render with the
            // format chosen in LoadData.
            _grid.AmountFormat = payload.Format;
            _grid.SetColumns(Columns(payload));
            // Summary rows are passed only when there are item rows, so an empty result shows no
            // total lines.
            _grid.SetRows(payload.Rows, payload.Rows.Count > 0 ? payload.Summary : null);

            // The count chips are added after the query's own filter chips and only when rows
            // exist. The restricted-cost warning chip is added whenever cost is hidden, even for
            // an empty result.
            List<ReportChip> chips = query.BuildChips(null, false).ToList();
            if (payload.Rows.Count > 0)
            {
                chips.Add(new ReportChip(UiStrings.CjF(), UiStrings.czw(), payload.InvoiceCount.ToString(UiStrings.Csb(), Inv), ReportChipTone.Info, null));
                chips.Add(new ReportChip(UiStrings.fNA(), UiStrings.CUB(), payload.ItemCount.ToString(UiStrings.Csb(), Inv), ReportChipTone.Info, null));
            }
            if (!payload.ShowCost)
            {
                chips.Add(new ReportChip(UiStrings.uJ(), string.Empty, UiStrings.JBA(), ReportChipTone.Warning, UiStrings.JaR()));
            }

            SetChips(chips);

            List<ReportValidationMessage> messages = new List<ReportValidationMessage>();
            // A warning appears only when profit is visible, rows exist and the summed profit is
            // below zero. With hidden profit, a loss is never reported.
            if (payload.ShowProfit && payload.Rows.Count > 0 && payload.NetMargin < 0)
            {
                messages.Add(new ReportValidationMessage(ReportValidationStatus.Warning, UiStrings.JBa(), UiStrings.JBB() + payload.Format.Format(payload.NetMargin) + UiStrings.JBb()));
            }
            // With rows, the state is Warning if any message was added and otherwise Valid;
            // without rows it is the empty state.
            Shell.SetValidation(payload.Rows.Count > 0
                ? new ReportValidationState(messages.Count > 0 ? ReportValidationStatus.Warning : ReportValidationStatus.Valid, messages, null)
                : ReportValidationState.Empty);
            // Both dates use the invariant culture with the same format string, so the title does
            // not change with the machine's locale.
            SetDynamicTitle(UiStrings.JBC() + query.DateFrom.ToString(UiStrings.gv(), Inv) + UiStrings.aYe() + query.DateTo.ToString(UiStrings.gv(), Inv));
        }

        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(BuildPrintStatement, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base may return null, so the analytical template and landscape layout are set
            // only on a real request.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// Brief view keeps date, the DCN and DCO text fields, item name, quantity, price, total
        /// and, if permitted, profit. Detailed view adds the other text fields, extra quantity and
        /// discount, and cost when permitted. The cost column needs both detailed view and the cost
        /// permission, but profit shows in either view.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> Columns(SalesStatementSurface payload)
        {
            // The order of the yields is the column order on screen, so inserting a column means
            // placing its yield among the others.
            yield return ReportColumnDefinition.Date(UiStrings.cuq(), UiStrings.wf(), 104);
            yield return Text(UiStrings.mi(), UiStrings.DCN(), 116, 90, 0.8f);

            if (payload.Detailed)
            {
                yield return Text(UiStrings.mn(), UiStrings.DCn(), 112, 90, 0.8f);
                yield return Text(UiStrings.mP(), UiStrings.Zt(), 108, 84, 0.8f);
            }

            yield return Text(UiStrings.aa(), UiStrings.DCO(), 176, 130, 1.25f);

            if (payload.Detailed)
            {
                yield return Text(UiStrings.mj(), UiStrings.DCW(), 160, 120, 1.1f);
                yield return Text(UiStrings.ac(), UiStrings.aD(), 120, 90, 0.85f);
                yield return Text(UiStrings.iW(), UiStrings.ib(), 200, 140, 1.3f);
                yield return Text(UiStrings.Xo(), UiStrings.XK(), 116, 90, 0.7f);
                yield return Text(UiStrings.tr(), UiStrings.aXN(), 116, 90, 0.7f);
                yield return Text(UiStrings.MZ(), UiStrings.XI(), 132, 96, 0.9f);
            }

            yield return Text(UiStrings.ItemNameField(), UiStrings.XJ(), 84, 64, 0.55f);

            if (payload.Detailed)
            {
                yield return Text(UiStrings.mf(), UiStrings.aXP(), 132, 96, 0.9f);
            }

            yield return ReportColumnDefinition.Amount(UiStrings.DCm(), UiStrings.Xj(), null, 96);

            if (payload.Detailed)
            {
                yield return ReportColumnDefinition.Amount(UiStrings.DCw(), UiStrings.DCX(), null, 88);
            }

            yield return ReportColumnDefinition.Amount(UiStrings.PriceField(), UiStrings.DCo(), null, 132);

            if (payload.Detailed)
            {
                yield return ReportColumnDefinition.Amount(UiStrings.DCP(), UiStrings.alg(), null, 108);
            }

            yield return ReportColumnDefinition.Amount(UiStrings.DCp(), UiStrings.DCQ(), null, 116);

            if (payload.Detailed && payload.ShowCost)
            {
                yield return ReportColumnDefinition.Amount(UiStrings.DCq(), UiStrings.DCR(), null, 116);
            }

            if (payload.ShowProfit)
            {
                yield return ReportColumnDefinition.Amount(UiStrings.CrW(), UiStrings.DCr(), null, 116);
            }

            if (payload.Detailed)
            {
                yield return Text(UiStrings.HA(), UiStrings.awT(), 220, 150, 1.25f);
            }
        }

        /// <summary>
        /// Width and MinWidth are in screen units, and PrintWeight is the share of width a text
        /// column gets when printed.
        /// </summary>
        private static ReportColumnDefinition Text(string field, string header, double width, double minWidth, float weight)
            => new ReportColumnDefinition(field, header, ReportColumnKind.Text) { Width = width, MinWidth = minWidth, PrintWeight = weight };

        /// <summary>
        /// The print column set does not follow the Detailed flag: the listed text and amount
        /// columns are always included. Cost and profit are added only with their permissions, and
        /// the last column is always the HA text field.
        /// </summary>
        private static List<StandardGridPrintExportService.GridColumnDefinition> GridColumns(SalesStatementSurface payload)
        {
            // The first column reads the Dak field as an integer. The grid keeps its running
            // number in Code, and BuildStatementTable is what fills the table that column reads
            // from.
            List<StandardGridPrintExportService.GridColumnDefinition> columns = new List<StandardGridPrintExportService.GridColumnDefinition>
            {
                GridText(UiStrings.Dak(), UiStrings.NoHeader(), StandardGridPrintExportService.ColumnDataType.Integer, 0.45f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.cuq(), UiStrings.wf(), StandardGridPrintExportService.ColumnDataType.Date, 0.8f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.mi(), UiStrings.DCN(), StandardGridPrintExportService.ColumnDataType.Text, 0.8f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.mn(), UiStrings.DCn(), StandardGridPrintExportService.ColumnDataType.Text, 0.8f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.mP(), UiStrings.Zt(), StandardGridPrintExportService.ColumnDataType.Text, 0.8f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.aa(), UiStrings.DCO(), StandardGridPrintExportService.ColumnDataType.Text, 1.25f, DevExpress.Utils.HorzAlignment.Near),
                GridText(UiStrings.Xo(), UiStrings.XK(), StandardGridPrintExportService.ColumnDataType.Text, 0.7f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.tr(), UiStrings.aXN(), StandardGridPrintExportService.ColumnDataType.Text, 0.7f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.iVy(), UiStrings.DescriptionHeader(), StandardGridPrintExportService.ColumnDataType.Text, 1.4f, DevExpress.Utils.HorzAlignment.Near),
                GridText(UiStrings.ItemNameField(), UiStrings.XJ(), StandardGridPrintExportService.ColumnDataType.Text, 0.55f, DevExpress.Utils.HorzAlignment.Center),
                GridText(UiStrings.DCm(), UiStrings.Xj(), StandardGridPrintExportService.ColumnDataType.Number, 0.7f, DevExpress.Utils.HorzAlignment.Far, UiStrings.DAE()),
                GridText(UiStrings.PriceField(), UiStrings.DCo(), StandardGridPrintExportService.ColumnDataType.Amount, 0.75f, DevExpress.Utils.HorzAlignment.Far, UiStrings.bEG()),
                GridText(UiStrings.DCP(), UiStrings.alg(), StandardGridPrintExportService.ColumnDataType.Amount, 0.7f, DevExpress.Utils.HorzAlignment.Far, UiStrings.bEG()),
                GridText(UiStrings.DCp(), UiStrings.DCQ(), StandardGridPrintExportService.ColumnDataType.Amount, 0.8f, DevExpress.Utils.HorzAlignment.Far, UiStrings.bEG())
            };
            if (payload.ShowCost)
            {
                columns.Add(GridText(UiStrings.DCq(), UiStrings.DCR(), StandardGridPrintExportService.ColumnDataType.Amount, 0.8f, DevExpress.Utils.HorzAlignment.Far, UiStrings.bEG()));
            }
            if (payload.ShowProfit)
            {
                columns.Add(GridText(UiStrings.CrW(), UiStrings.DCr(), StandardGridPrintExportService.ColumnDataType.Amount, 0.8f, DevExpress.Utils.HorzAlignment.Far, UiStrings.bEG()));
            }

            columns.Add(GridText(UiStrings.HA(), UiStrings.awT(), StandardGridPrintExportService.ColumnDataType.Text, 1.25f, DevExpress.Utils.HorzAlignment.Near));
            return columns;
        }

        /// <summary>
        /// The format string is optional and only the numeric columns above pass one.
        /// </summary>
        private static StandardGridPrintExportService.GridColumnDefinition GridText(
            string field,
            string header,
            StandardGridPrintExportService.ColumnDataType dataType,
            float weight,
            DevExpress.Utils.HorzAlignment alignment,
            string format = null)
            => new StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = field,
                Caption = header,
                DataType = dataType,
                WidthWeight = weight,
                Alignment = alignment,
                FormatString = format
            };

        /// <summary>
        /// Each part is added only when its filter has a value or toggle. An account is listed only
        /// for a positive id, and with no parts at all a single fallback caption is returned.
        /// </summary>
        private static string BuildPrintFilter(ReportQuery query)
        {
            List<string> parts = new List<string>();
            string storeName = ReportQueryLookups.StoreName(query);
            string userName = ReportQueryLookups.UserName(query);
            string categoryName = ReportQueryLookups.ItemCategoryName(query);
            string paymentName = query.Choice(KeyPayTypeName, string.Empty);
            string search = query.Choice(KeySearch, string.Empty);

            if (!string.IsNullOrWhiteSpace(storeName))
            {
                parts.Add(UiStrings.cuJ() + storeName);
            }
            if (!string.IsNullOrWhiteSpace(userName))
            {
                parts.Add(UiStrings.bJF() + userName);
            }
            if (query.AccountId > 0)
            {
                parts.Add(UiStrings.cXZ() + query.AccountName);
            }
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                parts.Add(UiStrings.Ln() + categoryName);
            }
            if (!string.IsNullOrWhiteSpace(paymentName))
            {
                parts.Add(UiStrings.DCS() + paymentName);
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                parts.Add(UiStrings.cWK() + search);
            }
            // Only-returns takes precedence, so at most one returns caption appears. The include
            // toggle is read only when only-returns is off, and it defaults to true.
            if (query.Toggle(KeyOnlyReturns, false))
            {
                parts.Add(UiStrings.DCs());
            }
            else if (query.Toggle(KeyIncludeReturns, true))
            {
                parts.Add(UiStrings.DCT());
            }
            // The gifts caption appears when gifts are included, the default, not when they are
            // excluded.
            if (query.Toggle(KeyIncludeGifts, true))
            {
                parts.Add(UiStrings.DCt());
            }

            return parts.Count == 0 ? UiStrings.DCU() : string.Join(UiStrings.LB(), parts);
        }

        private static TextBox MakeSearchBox()
        {
            TextBox box = new TextBox
            {
                Height = 38,
                FontFamily = ReportGlyphs.UiFont,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = UiStrings.JBc()
            };
            // The automation name is the same caption the filter bar shows for this field, so
            // screen readers announce the box by that label.
            System.Windows.Automation.AutomationProperties.SetName(box, UiStrings.cvp());
            return box;
        }

        /// <summary>
        /// Ids 0 to 4 are what the combo stores in the query through StoreComboChoice. LoadData
        /// reads the id back with GetQueryChoiceId.
        /// </summary>
        private static IEnumerable<NamedItem> PaymentTypes()
        {
            yield return new NamedItem(0, UiStrings.xA());
            yield return new NamedItem(1, UiStrings.lv());
            yield return new NamedItem(2, UiStrings.lW());
            yield return new NamedItem(3, UiStrings.lt());
            yield return new NamedItem(4, UiStrings.lU());
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Permissions are read with ReportKey as both keys before the bar is built. The
            // results land in the fields LoadData uses when building the payload.
            MelroliaReportCostGuard.ReadScreenPermission(ReportKey, ReportKey, out _canViewCost, out _canViewProfit);
            bar.UseFiscalYear(UiStrings.HJ())
               .UseDateRange(ReportDateMode.Range, null);

            // The payment combo is a custom field, not a built-in filter. Its value reaches the
            // query only through the QueryBuilding handler below.
            _payType = ReportHelpers4.CreateComboBox(UiStrings.Zt(), PaymentTypes());
            bar.AddCustomField(UiStrings.Zt(), _payType, 1, 190);

            bar.UseStore(UiStrings.XK(), UiStrings.cVV())
               .UseItemCategory(UiStrings.iuK(), UiStrings.cVv())
               .UseUser(UiStrings.aXN(), UiStrings.czv())
               .UseAccount(UiStrings.cxk(), UiStrings.IDa(), false);
            _search = MakeSearchBox();
            bar.AddCustomField(UiStrings.cvp(), _search, 1, 160);

            // The toggle defaults set here, include returns and gifts on and only-returns off,
            // must match the defaults passed to Toggle in LoadData and BuildPrintFilter. Otherwise
            // the screen, data and print caption would disagree.
            bar.AddChoice(KeyView, UiStrings.izm(), new[] { ReportOptions.Item(ViewBrief, UiStrings.JaN()), ReportOptions.Item(ViewFull, UiStrings.Frw()) }, ViewBrief, UiStrings.Jav(), true)
               .AddToggle(KeyIncludeReturns, UiStrings.DCT(), true, UiStrings.Jaw())
               .AddToggle(KeyOnlyReturns, UiStrings.DCs(), false, UiStrings.Jax())
               .AddToggle(KeyIncludeGifts, UiStrings.DCt(), true, UiStrings.Jay());

            // The check boxes are kept so SyncNetBounds can lock include-returns while
            // only-returns is checked. Both handlers run on check and uncheck.
            _includeReturns = bar.ToggleBox(KeyIncludeReturns);
            _onlyReturns = bar.ToggleBox(KeyOnlyReturns);
            if (_onlyReturns != null)
            {
                _onlyReturns.Checked += (sender, args) => SyncNetBounds();
                _onlyReturns.Unchecked += (sender, args) => SyncNetBounds();
            }

            // Runs as each query is built and copies the custom controls into it. Search text is
            // trimmed and stored even when empty, with a caption only when non-empty, and the view
            // caption is set only for the full view.
            bar.QueryBuilding += query =>
            {
                ReportHelpers4.StoreComboChoice(query, _payType, KeyPayType, KeyPayTypeName, UiStrings.iNO());
                string search = _search == null || string.IsNullOrWhiteSpace(_search.Text) ? string.Empty : _search.Text.Trim();
                query.Choices[KeySearch] = search;
                query.ChoiceCaptions[KeySearch] = search.Length == 0 ? string.Empty : UiStrings.cWK() + search;
                string view = query.Choices.ContainsKey(KeyView) ? query.Choices[KeyView] : ViewBrief;
                query.ChoiceCaptions[KeyView] = string.Equals(view, ViewFull, StringComparison.OrdinalIgnoreCase) ? UiStrings.JaT() : string.Empty;
            };

            // Restores the last saved payment type into the combo after the handler is attached.
            // The combo and its saved state use the same key.
            ReportHelpers4.SelectChoice(_payType, bar.SavedState, KeyPayType);
        }

        /// <summary>
        /// Called once the filters are ready, so a saved only-returns state locks the include box
        /// on first show and not just after a click.
        /// </summary>
        protected override void OnFiltersReady() => SyncNetBounds();

        private void SyncNetBounds()
        {
            if (_includeReturns == null || _onlyReturns == null)
            {
                return;
            }
            // Checking only-returns checks and disables include-returns. Unchecking re-enables it
            // but leaves it checked, so the user must clear it by hand.
            if (_onlyReturns.IsChecked == true)
            {
                _includeReturns.IsChecked = true;
                _includeReturns.IsEnabled = false;
            }
            else
            {
                _includeReturns.IsEnabled = true;
            }
        }

        /// <summary>
        /// Print/export builder over the already-loaded statement.
        /// </summary>
        private XtraReport BuildPrintStatement(ReportOutputRequest request, ReportPrintSettings settings)
        {
            // Works only on the payload already loaded, with no new query. A missing payload or
            // query, or an empty row list, throws rather than printing an empty report.
            SalesStatementSurface source = request.Payload as SalesStatementSurface;
            ReportQuery query = request.Query;
            if (source == null || query == null || source.Rows.Count == 0)
            {
                throw new InvalidOperationException(UiStrings.JBD());
            }

            List<StandardGridPrintExportService.GridColumnDefinition> columns = GridColumns(source);
            StandardGridPrintExportService printService = new StandardGridPrintExportService();

            // The print title uses the same caption as the constructor, and the filter line comes
            // from BuildPrintFilter. The Official template maps to Elegant and any other template
            // to Standard.
            return printService.CreateReport(
                ReportHelpers4.CreateReportContext(UiStrings.ahK(), OutputTitle, BuildPrintFilter(query), query, true, null),
                ReportHelpers4.BuildStatementTable(source.Rows, columns),
                columns,
                settings.Template == MelroliaPrintTemplate.Official
                    ? StandardGridPrintExportService.ReportTemplate.Elegant
                    : StandardGridPrintExportService.ReportTemplate.Standard);
        }
    }
}
