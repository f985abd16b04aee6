/*
 * Pushes dashboard data objects into the form's labels, charts and grids, and applies permission
 * rules and the colour theme to the same controls. ApplySummary fills the header totals and the
 * KPI cards. ApplyTabData sends each tab's payload to a per-tab method, which uses SetChartPoints
 * for charts and BindGrid for tables. BindGrid rebuilds a grid's columns on every bind, so
 * captions, number and date formats and permission-based visibility are applied again after each
 * rebuild. Status lines, change arrows and card visibility all read the shared _theme palette and
 * _permission object, so ApplyTheme has to run before any colour is read from _theme.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTab;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.DashBorad
{
    public partial class FrmDashboardPlus : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Fills the top KPI area from one summary object; a null summary clears only the hints,
        /// through ShowKpiHints, and leaves the value labels as they were.
        /// </summary>
        private void ApplySummary(DashboardSummaryDto data)
        {
            if (data == null)
            {
                ShowKpiHints(null, null);
                return;
            }

            // A failure under the summary read code marks only the four balance KPIs as failed;
            // sales, expenses and profit are still written from the data below.
            var summaryFailed = data.Failures != null && data.Failures.Has(UiStrings.SummaryReadCode());
            var summaryTraceCode = data.Failures == null ? null : data.Failures.TraceCode;

            lblSalesValue.Text = FormatMoney(data.Sales);
            lblExpensesValue.Text = FormatMoney(data.Expenses);
            lblGrossValue.Text = FormatMoney(data.GrossProfit);
            lblNetValue.Text = FormatMoney(data.NetProfit);

            lblKpiCashValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.CashAndEquivalents);
            lblKpiReceivablesValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.Receivables);
            lblKpiPayablesValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.Payables);
            lblKpiInventoryValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.InventoryValue);

            if (summaryFailed)
            {
                // Every failed card gets the same hint; when a trace code is present it is trimmed
                // and placed between the separator and closing strings, so a padded " 1A2 "
                // appears without its spaces.
                var failureHint = UiStrings.KpiLoadError();
                if (!string.IsNullOrWhiteSpace(summaryTraceCode))
                {
                    failureHint += UiStrings.KpiTraceCodeSeparator() + summaryTraceCode.Trim() + UiStrings.KpiTraceCodeClose();
                }
                lblKpiCashHint.Text = failureHint;
                lblKpiReceivablesHint.Text = failureHint;
                lblKpiPayablesHint.Text = failureHint;
                lblKpiInventoryHint.Text = failureHint;
            }
            else
            {
                // The fiscal-year suffix is added only for an id above zero; if the name is blank
                // the id is printed in invariant culture, so year 7 with no name gives the label
                // string followed by "7", and an id of 0 adds nothing.
                var fiscalSuffix = data.FiscalYearId > 0
                    ? UiStrings.KpiFiscalYearLabel() + (string.IsNullOrWhiteSpace(data.FiscalYearName) ? data.FiscalYearId.ToString(CultureInfo.InvariantCulture) : data.FiscalYearName)
                    : string.Empty;

                lblKpiCashHint.Text = UiStrings.KpiCashHint() + fiscalSuffix;
                lblKpiReceivablesHint.Text = UiStrings.KpiReceivablesHint() + fiscalSuffix;
                lblKpiPayablesHint.Text = UiStrings.KpiPayablesHint() + fiscalSuffix;
                lblKpiInventoryHint.Text = UiStrings.KpiInventoryHint() + fiscalSuffix;
            }

            SetChangeLabel(lblSalesChange, data.SalesChangePercent);
            SetChangeLabel(lblExpensesChange, data.ExpensesChangePercent, isLowerBetter: true);
            SetChangeLabel(lblGrossChange, data.GrossProfitChangePercent);
            SetChangeLabel(lblNetChange, data.NetProfitChangePercent);
        }

        /// <summary>
        /// Writes a percent change with an up, down or equal arrow and colours it success or
        /// danger; isLowerBetter flips the test for measures such as expenses.
        /// </summary>
        private void SetChangeLabel(DevExpress.XtraEditors.LabelControl label, decimal value, bool isLowerBetter = false)
        {
            var sign = value > 0 ? UiStrings.ChangeArrowUp() : (value < 0 ? UiStrings.ChangeArrowDown() : UiStrings.ChangeArrowEqual());
            // The format string is applied with the current culture, because no format provider is
            // passed, and receives the value as argument 0 and the arrow as argument 1.
            label.Text = string.Format(UiStrings.ChangeFormat(), value, sign);
            // Zero always counts as good; for example -3.5 with isLowerBetter true is good and
            // shown in the success colour, while -3.5 for sales is shown in the danger colour.
            var goodResult = isLowerBetter ? value <= 0 : value >= 0;
            label.Appearance.ForeColor = goodResult ? _theme.Success : _theme.Danger;
            label.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Routes a loaded tab payload to the method for that tab; a null payload leaves the tab
        /// untouched, and each case casts to the type that tab's loader is expected to return.
        /// </summary>
        private void ApplyTabData(DashboardTabCode tabCode, object payload)
        {
            if (payload == null)
            {
                return;
            }

            // Layout is suspended while many controls change and resumed in the finally block, so
            // a failed cast or bind cannot leave the form with layout suspended.
            SuspendLayout();
            try
            {
                switch (tabCode)
                {
                    case DashboardTabCode.Financial:
                        ApplyFinancial((DashboardFinancialDto)payload);
                        break;
                    case DashboardTabCode.Cash:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartCashDaily, chartPaymentMethods, gcCash, gvCash);
                        break;
                    case DashboardTabCode.Debts:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartDebtAging, chartDebtTop, gcDebts, gvDebts);
                        break;
                    case DashboardTabCode.Customers:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartCustomersTop, chartCustomersBalance, gcCustomers, gvCustomers);
                        break;
                    case DashboardTabCode.Items:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartTopItems, chartBottomItems, gcItems, gvItems);
                        break;
                    case DashboardTabCode.Currencies:
                        // Currencies, Users and Time pass null for the second chart, and
                        // ApplyTabDataCharts skips a null panel.
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartCurrencies, null, gcCurrencies, gvCurrencies);
                        break;
                    case DashboardTabCode.Suppliers:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartSuppliers, chartSuppliersBalance, gcSuppliers, gvSuppliers);
                        break;
                    case DashboardTabCode.Users:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartUsersTab, null, gcUsers, gvUsers);
                        break;
                    case DashboardTabCode.Time:
                        ApplyTabDataCharts((DashboardTabDataDto)payload, chartTimeTrend, null, gcTime, gvTime);
                        break;
                    case DashboardTabCode.Projects:
                        ApplyProjects((DashboardProjectsDto)payload);
                        break;
                    // Any code not listed, including the overview tab, is treated as a
                    // DashboardOverviewDto; a payload of another type makes the cast throw
                    // InvalidCastException.
                    default:
                        ApplyOverview((DashboardOverviewDto)payload);
                        break;
                }
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Fills the financial tab; a null object marks all six value labels as failed and shows
        /// the load error in red on the tab status line.
        /// </summary>
        private void ApplyFinancial(DashboardFinancialDto data)
        {
            if (data == null)
            {
                var failedValue = UiStrings.FailedValue();
                lblFinancialRevenueValue.Text = failedValue;
                lblFinancialGrossProfitValue.Text = failedValue;
                lblFinancialNetProfitValue.Text = failedValue;
                lblFinancialAssetsValue.Text = failedValue;
                lblFinancialLiabilitiesValue.Text = failedValue;
                lblFinancialEquityValue.Text = failedValue;
                SetTabStatus(DashboardTabCode.Financial, UiStrings.FinancialLoadError(), true);
                return;
            }

            // A summary read failure blanks all six headline values, but the hints, charts and
            // grid below are still filled from the same object.
            var summaryFailed = data.Failures != null && data.Failures.Has(UiStrings.SummaryReadCode());
            lblFinancialRevenueValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.Revenue);
            lblFinancialGrossProfitValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.GrossProfit);
            lblFinancialNetProfitValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.NetProfit);
            lblFinancialAssetsValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.TotalAssets);
            lblFinancialLiabilitiesValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.Liabilities);
            lblFinancialEquityValue.Text = summaryFailed ? UiStrings.FailedValue() : FormatMoney(data.Equity);

            // The revenue hint formats DateTo in invariant culture; the net profit hint is chosen
            // by the sign of NetProfit, with zero counting as profit.
            lblFinancialRevenueHint.Text = string.Format(CultureInfo.InvariantCulture, UiStrings.FinancialRevenueHint(), data.DateTo);
            lblFinancialGrossProfitHint.Text = UiStrings.FinancialGrossProfitHint();
            lblFinancialNetProfitHint.Text = data.NetProfit >= 0m
                ? UiStrings.FinancialNetProfitHintProfit()
                : UiStrings.FinancialNetProfitHintLoss();
            lblFinancialAssetsHint.Text = UiStrings.FinancialAssetsHint();
            lblFinancialLiabilitiesHint.Text = UiStrings.FinancialLiabilitiesHint();
            lblFinancialEquityHint.Text = UiStrings.FinancialEquityHint();

            SetChartPoints(chartFinancialIncome, data.IncomeBreakdown);
            SetChartPoints(chartFinancialPosition, data.FinancialPositionBreakdown);
            SetChartPoints(chartFinancialTrend, data.Trend);
            SetChartPoints(chartFinancialRatios, data.Ratios);

            // Rows are filtered by the cost and profit permissions before binding, so hidden rows
            // never reach the grid.
            BindGrid(gcFinancial, gvFinancial, FilterVisibleRows(data.Rows));

            var companyText = string.IsNullOrWhiteSpace(data.CompanyName)
                ? UiStrings.FinancialUnknownCompany()
                : data.CompanyName;
            // A DateTime.MinValue as-of date is treated as unset and replaced by today's date.
            var asOfText = data.AsOfDate == DateTime.MinValue ? DateTime.Today.ToString(UiStrings.DateFormat()) : data.AsOfDate.ToString(UiStrings.DateFormat());
            var message = UiStrings.FinancialPeriodLabel() + companyText +
                          UiStrings.FinancialPeriodFromTo() +
                          data.DateFrom.ToString(UiStrings.DateFormat()) + UiStrings.FinancialPeriodTo() +
                          data.DateTo.ToString(UiStrings.DateFormat()) +
                          UiStrings.FinancialPeriodAsOf() + asOfText;
            // When some parts failed, the status keeps the period text, adds a bullet and the
            // failure summary, and is drawn in the error colour.
            var failureMessage = BuildFailureSummary(data);
            SetTabStatus(DashboardTabCode.Financial,
                failureMessage == null ? message : message + UiStrings.Bullet() + failureMessage,
                failureMessage != null);
        }

        /// <summary>
        /// Returns a new list, never null; a null input gives an empty list so BindGrid always
        /// receives a list.
        /// </summary>
        private List<DashboardFinancialRowDto> FilterVisibleRows(List<DashboardFinancialRowDto> rows)
        {
            if (rows == null)
            {
                return new List<DashboardFinancialRowDto>();
            }

            // With no permission object both flags are false, so profit-rate rows and cost rows
            // are both removed.
            var canSeeCost = _permission != null && _permission.CanViewCost;
            var canSeeProfit = _permission != null && _permission.CanViewProfit;
            // A row is kept only if it passes both tests; for example, a cost row shown to a user
            // who may see profit but not cost is dropped.
            return rows
                .Where(x =>
                    (canSeeProfit || !IsProfitRateRow(x)) &&
                    (canSeeCost || !IsCostFinancialRow(x)))
                .ToList();
        }

        /// <summary>
        /// Builds the partial-failure text for the financial tab from three known failure codes, or
        /// returns null when there is nothing to report.
        /// </summary>
        private static string BuildFailureSummary(DashboardFinancialDto data)
        {
            if (data == null || data.Failures == null || !data.Failures.Any)
            {
                return null;
            }

            var messages = new List<string>();
            if (data.Failures.Has(UiStrings.SummaryReadCode()))
            {
                messages.Add(UiStrings.FinancialFailureSummary());
            }
            if (data.Failures.Has(UiStrings.IncomeTrendCode()))
            {
                messages.Add(UiStrings.FinancialFailureIncomeTrend());
            }
            if (data.Failures.Has(UiStrings.FinancialRowCode()))
            {
                messages.Add(UiStrings.FinancialFailureRow());
            }

            // Failures under codes other than these three produce no text, so the tab status is
            // not shown as an error.
            if (messages.Count == 0)
            {
                return null;
            }

            // For example, summary and row failures together give the prefix followed by the two
            // messages joined with the comma string, then the trimmed trace code if one exists.
            var result = UiStrings.FinancialFailurePartialPrefix() + string.Join(UiStrings.CommaSpace(), messages.ToArray());
            if (!string.IsNullOrWhiteSpace(data.Failures.TraceCode))
            {
                result = result + UiStrings.FinancialFailureTraceSeparator() + data.Failures.TraceCode.Trim() + UiStrings.KpiTraceCodeClose();
            }
            return result;
        }

        /// <summary>
        /// Sends each overview series to its chart; unlike the other tab methods it binds no grid
        /// and sets no labels.
        /// </summary>
        private void ApplyOverview(DashboardOverviewDto data)
        {
            SetChartPoints(chartCashFlow, data.CashFlow);
            SetChartPoints(chartRevenueExpense, data.RevenueExpenseProfit);
            SetChartPoints(chartSalesByCategory, data.SalesByCategory);
            SetChartPoints(chartDailyTrend, data.DailyTrend);
            SetChartPoints(chartSlowItems, data.SlowItems);
            SetChartPoints(chartInventoryDetails, data.InventoryDetails);
            SetChartPoints(chartUsers, data.UsersActivity);
            SetChartPoints(chartProfitAnalysis, data.ProfitAnalysis);
            SetChartPoints(chartInventoryMix, data.InventoryMix);
        }

        /// <summary>
        /// Shared by the tabs that have one or two charts and one grid; a null chart panel is
        /// skipped, but the grid is always bound from data.Rows.
        /// </summary>
        private void ApplyTabDataCharts(DashboardTabDataDto data, Panel mainChartPanel, Panel secondaryChartPanel, GridControl grid, GridView view)
        {
            if (mainChartPanel != null)
            {
                SetChartPoints(mainChartPanel, data.MainChart);
            }
            if (secondaryChartPanel != null)
            {
                SetChartPoints(secondaryChartPanel, data.SecondaryChart);
            }
            BindGrid(grid, view, data.Rows);
        }

        /// <summary>
        /// Fills the project totals without checking permissions; the profit cards are hidden
        /// separately in ApplyPermissions.
        /// </summary>
        private void ApplyProjects(DashboardProjectsDto data)
        {
            lblProjectRevenueValue.Text = FormatMoney(data.TotalRevenue);
            lblProjectExpensesValue.Text = FormatMoney(data.TotalExpenses);
            lblProjectWipValue.Text = FormatMoney(data.TotalWip);
            lblProjectProfitValue.Text = FormatMoney(data.TotalProfit);

            SetChartPoints(chartProjectTopProfit, data.TopProfitable);
            SetChartPoints(chartProjectLowProfit, data.LowProfitable);
            SetChartPoints(chartProjectCostCenters, data.CostCenterExpenses);
            SetChartPoints(chartProjectCompletion, data.CompletionPercent);
            SetChartPoints(chartProjectStatus, data.StatusDistribution);
            BindGrid(gcProjects, gvProjects, data.Rows);
        }

        /// <summary>
        /// Rebinds a grid and rebuilds its columns; a null grid or view makes this do nothing.
        /// </summary>
        private void BindGrid(GridControl grid, GridView view, object source)
        {
            if (grid == null || view == null)
            {
                return;
            }

            grid.BeginUpdate();
            try
            {
                // Clearing DataSource before assigning it makes the grid rebind even when the same
                // list object is passed again.
                grid.DataSource = null;
                grid.DataSource = source;
                // PopulateColumns builds new columns from the source, which drops earlier
                // captions, formats and hidden states, so the three Apply calls after it must run
                // after every bind.
                view.PopulateColumns();
                ApplyColumnCaptions(view);
                ApplyColumnFormats(view);
                // Visibility is applied after captions and formats so the permission rules are the
                // last thing to touch the columns before they are sized.
                ApplyColumnVisibility(view);
                MelroliaUiPerformanceHelper.SafeBestFitColumns(view, UiStrings.ErrBestFit(), 150);
            }
            finally
            {
                grid.EndUpdate();
            }
        }

        /// <summary>
        /// Applies permission rules to one grid's columns after each rebind; with no permission
        /// object every column stays visible.
        /// </summary>
        private void ApplyColumnVisibility(GridView view)
        {
            if (view == null || _permission == null)
            {
                return;
            }

            // Without dashboard data rights, every column and the header row are hidden, whatever
            // the field.
            if (!_permission.CanViewDashboardData)
            {
                foreach (GridColumn column in view.Columns)
                {
                    column.Visible = false;
                }
                view.OptionsView.ShowColumnHeaders = false;
                return;
            }

            // Cost rights control the money and loaded-cost fields; profit rights control profit,
            // profit percent and cost percent.
            SetColumnVisibility(view, UiStrings.MoneyField(), _permission.CanViewCost);
            SetColumnVisibility(view, UiStrings.LoadedCostField(), _permission.CanViewCost);
            SetColumnVisibility(view, UiStrings.ProfitField(), _permission.CanViewProfit);
            SetColumnVisibility(view, UiStrings.ProfitPercentField(), _permission.CanViewProfit);
            SetColumnVisibility(view, UiStrings.CostPercentField(), _permission.CanViewProfit);
        }

        /// <summary>
        /// Columns whose field is not in the current source are ignored, because the lookup by name
        /// returns null.
        /// </summary>
        private static void SetColumnVisibility(GridView view, string fieldName, bool visible)
        {
            var column = view.Columns[fieldName];
            if (column == null)
            {
                return;
            }

            column.Visible = visible;
            // Hidden columns are also removed from the customization form, so a user cannot add
            // them back from the column chooser.
            column.OptionsColumn.ShowInCustomizationForm = visible;
        }

        /// <summary>
        /// Maps known field names to display captions; fields not in the list keep the captions
        /// that PopulateColumns gave them.
        /// </summary>
        private void ApplyColumnCaptions(GridView view)
        {
            if (view == null)
            {
                return;
            }

            SetColumnCaption(view, UiStrings.DateField(), UiStrings.ColumnDate());
            SetColumnCaption(view, UiStrings.CreatedAtField(), UiStrings.ColumnDate());
            SetColumnCaption(view, UiStrings.AccountField(), UiStrings.ColumnAccount());
            SetColumnCaption(view, UiStrings.CustomerField(), UiStrings.ColumnCustomer());
            SetColumnCaption(view, UiStrings.SupplierField(), UiStrings.ColumnSupplier());
            SetColumnCaption(view, UiStrings.ItemField(), UiStrings.ColumnItem());
            SetColumnCaption(view, UiStrings.CategoryField(), UiStrings.ColumnCategory());
            SetColumnCaption(view, UiStrings.ItemCodeField(), UiStrings.ColumnItemCode());
            SetColumnCaption(view, UiStrings.QuantityField(), UiStrings.ColumnQuantity());
            SetColumnCaption(view, UiStrings.TotalField(), UiStrings.ItemCodeHeader());
            SetColumnCaption(view, UiStrings.MoneyField(), UiStrings.ColumnMoney());
            SetColumnCaption(view, UiStrings.ProfitField(), UiStrings.ColumnProfit());
            SetColumnCaption(view, UiStrings.LaborCostField(), UiStrings.ColumnLaborCost());
            SetColumnCaption(view, UiStrings.PriceUsdField(), UiStrings.ColumnPriceUSD());
            SetColumnCaption(view, UiStrings.PriceIqdField(), UiStrings.ColumnPriceIQD());
            SetColumnCaption(view, UiStrings.BranchField(), UiStrings.ColumnBranch());
            SetColumnCaption(view, UiStrings.WarehouseField(), UiStrings.ColumnWarehouse());
            SetColumnCaption(view, UiStrings.UserField(), UiStrings.ColumnUser());
            SetColumnCaption(view, UiStrings.DescriptionField(), UiStrings.ColumnDescription());
            SetColumnCaption(view, UiStrings.NotesField(), UiStrings.ColumnNotes());
            SetColumnCaption(view, UiStrings.ReferenceTypeField(), UiStrings.ColumnReferenceType());
            SetColumnCaption(view, UiStrings.ReferenceIdField(), UiStrings.ColumnReferenceId());
            SetColumnCaption(view, UiStrings.ProjectNameField(), UiStrings.ColumnProjectName());
            SetColumnCaption(view, UiStrings.CostCenterField(), UiStrings.ColumnCostCenter());
            SetColumnCaption(view, UiStrings.CostCenterTypeField(), UiStrings.ColumnCostCenterType());
            SetColumnCaption(view, UiStrings.CostCenterParentField(), UiStrings.ColumnCostCenterParent());
            SetColumnCaption(view, UiStrings.DepartmentField(), UiStrings.ColumnDepartment());
            SetColumnCaption(view, UiStrings.EstimateField(), UiStrings.ColumnEstimate());
            SetColumnCaption(view, UiStrings.ActualField(), UiStrings.ColumnActual());
            SetColumnCaption(view, UiStrings.ProfitabilityField(), UiStrings.ColumnProfitability());
            SetColumnCaption(view, UiStrings.WipField(), UiStrings.ColumnWip());
            SetColumnCaption(view, UiStrings.OkField(), UiStrings.ColumnOk());
            SetColumnCaption(view, UiStrings.MovementCountField(), UiStrings.ColumnMovementCount());
            SetColumnCaption(view, UiStrings.StatusField(), UiStrings.ColumnStatus());
            SetColumnCaption(view, UiStrings.SalesCountField(), UiStrings.ColumnSalesCount());
            // ItemCodeField is captioned twice, and this later call decides the caption that
            // stays.
            SetColumnCaption(view, UiStrings.ItemCodeField(), UiStrings.ColumnCode());
            SetColumnCaption(view, UiStrings.CostRateField(), UiStrings.ColumnCostRate());
            SetColumnCaption(view, UiStrings.ItemDaysField(), UiStrings.ColumnItemDays());
        }

        /// <summary>
        /// Sets a column caption only if a column with that field name exists in the view.
        /// </summary>
        private void SetColumnCaption(GridView view, string fieldName, string caption)
        {
            var column = view.Columns[fieldName];
            if (column != null)
            {
                column.Caption = caption;
            }
        }

        /// <summary>
        /// Treats every named field as money unless it appears in NonMoneyDashboardColumns,
        /// compared without regard to case; a blank name is not money.
        /// </summary>
        private static bool IsMoneyColumn(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            foreach (var excluded in NonMoneyDashboardColumns)
            {
                if (string.Equals(excluded, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives decimal, double and float columns a numeric format and DateTime columns the date
        /// format; all other column types keep their default display.
        /// </summary>
        private void ApplyColumnFormats(GridView view)
        {
            if (view == null)
            {
                return;
            }

            foreach (GridColumn column in view.Columns)
            {
                var type = column.ColumnType;
                if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                {
                    column.DisplayFormat.FormatType = FormatType.Numeric;
                    // Money columns use the shared base money format and other numeric columns use
                    // the plain number format, so a quantity column must be in the exclusion list
                    // to avoid the money format.
                    column.DisplayFormat.FormatString = IsMoneyColumn(column.FieldName)
                        ? MelroliaMoneyPrint.BaseColumnFormat
                        : UiStrings.NumberFormat();
                }
                else if (type == typeof(DateTime))
                {
                    column.DisplayFormat.FormatType = FormatType.DateTime;
                    column.DisplayFormat.FormatString = UiStrings.DateFormat();
                }
            }
        }

        /// <summary>
        /// Disables refresh while a tab loads and shows the loading text; when loading ends, only
        /// the button is enabled again and the status text is left as it is.
        /// </summary>
        private void SetRefreshState(DashboardTabCode tabCode, bool isLoading)
        {
            btnRefresh.Enabled = !isLoading;
            if (isLoading)
            {
                SetTabStatus(tabCode, UiStrings.ChartLoading(), false);
            }
        }

        /// <summary>
        /// Writes a tab's status line in bold, in the danger colour for errors and the muted colour
        /// otherwise; a null message clears the line.
        /// </summary>
        private void SetTabStatus(DashboardTabCode tabCode, string message, bool isError)
        {
            var label = GetTabStatusLabel(tabCode);
            if (label == null)
            {
                return;
            }

            label.Text = message ?? string.Empty;
            // A new Font object is made on every call.
            label.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 8.5F, FontStyle.Bold);
            label.Appearance.ForeColor = isError ? _theme.Danger : _theme.MutedText;
            label.Appearance.Options.UseFont = true;
            label.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Maps a tab code to its status label; unknown codes fall back to the overview label, as
        /// ApplyTabData does.
        /// </summary>
        private DevExpress.XtraEditors.LabelControl GetTabStatusLabel(DashboardTabCode tabCode)
        {
            switch (tabCode)
            {
                case DashboardTabCode.Financial:
                    return lblFinancialStatus;
                case DashboardTabCode.Cash:
                    return lblCashStatus;
                case DashboardTabCode.Debts:
                    return lblDebtsStatus;
                case DashboardTabCode.Customers:
                    return lblCustomersStatus;
                case DashboardTabCode.Items:
                    return lblItemsStatus;
                case DashboardTabCode.Currencies:
                    return lblCurrenciesStatus;
                case DashboardTabCode.Suppliers:
                    return lblSuppliersStatus;
                case DashboardTabCode.Users:
                    return lblUsersStatus;
                case DashboardTabCode.Time:
                    return lblTimeStatus;
                case DashboardTabCode.Projects:
                    return lblProjectsStatus;
                default:
                    return lblOverviewStatus;
            }
        }

        /// <summary>
        /// Hides grids and cards that the user may not see; with no permission object nothing is
        /// hidden.
        /// </summary>
        private void ApplyPermissions()
        {
            if (_permission == null)
            {
                return;
            }

            var showProfit = _permission.CanViewProfit;

            // Hides the columns of every GridView on the form and makes it read-only; grids that
            // are rebound later are hidden again by ApplyColumnVisibility.
            if (!_permission.CanViewDashboardData)
            {
                foreach (var grid in EnumerateControls<GridControl>(this))
                {
                    var view = grid.MainView as GridView;
                    if (view == null)
                    {
                        continue;
                    }

                    foreach (GridColumn column in view.Columns)
                    {
                        column.Visible = false;
                    }

                    view.OptionsBehavior.Editable = false;
                    view.OptionsView.ShowColumnHeaders = false;
                }
            }

            // Profit cards follow the profit right, while the inventory KPI card follows the cost
            // right.
            cardGross.Visible = showProfit;
            cardNet.Visible = showProfit;
            cardProfitAnalysis.Visible = showProfit;
            cardFinancialGrossProfit.Visible = showProfit;
            cardFinancialNetProfit.Visible = showProfit;
            cardProjectProfit.Visible = showProfit;
            cardProjectTopProfit.Visible = showProfit;
            cardProjectLowProfit.Visible = showProfit;
            cardRevenueExpense.Visible = showProfit;
            cardKpiInventory.Visible = _permission.CanViewCost;
        }

        /// <summary>
        /// Switches the whole form between the light and dark palettes; _theme is replaced first
        /// because every later step and helper reads it.
        /// </summary>
        private void ApplyTheme(bool darkMode)
        {
            _darkMode = darkMode;
            _theme = darkMode ? ThemePalette.CreateDarkPalette() : ThemePalette.CreateLightPalette();
            // The button shows the name of the other theme, the one a click would switch to.
            btnTheme.Text = darkMode ? UiStrings.ThemeLabelLight() : UiStrings.ThemeLabelDark();

            BackColor = _theme.FormBack;
            root.BackColor = _theme.FormBack;
            tabMain.BackColor = _theme.FormBack;
            foreach (XtraTabPage page in tabMain.TabPages)
            {
                page.BackColor = _theme.FormBack;
            }

            foreach (var panel in EnumerateControls<TableLayoutPanel>(this))
            {
                panel.BackColor = _theme.FormBack;
            }
            foreach (var panel in EnumerateControls<Panel>(this))
            {
                // Panels registered in _chartBindings are chart hosts and get the card colour;
                // other panels take the form colour.
                panel.BackColor = _chartBindings.ContainsKey(panel) ? _theme.CardBack : _theme.FormBack;
            }
            foreach (var card in EnumerateControls<PanelControl>(this))
            {
                card.BackColor = _theme.CardBack;
                card.Appearance.BackColor = _theme.CardBack;
                card.Appearance.BorderColor = _theme.Border;
                card.Appearance.Options.UseBackColor = true;
                card.Appearance.Options.UseBorderColor = true;
            }
            // Every label first gets the plain text colour; ApplyLabelColors then runs later and
            // can set other colours for specific labels.
            foreach (var label in EnumerateControls<LabelControl>(this))
            {
                label.Appearance.ForeColor = _theme.Text;
                label.Appearance.Options.UseForeColor = true;
            }
            // A new Font is made for each editor on each theme change.
            foreach (var edit in EnumerateControls<BaseEdit>(this))
            {
                edit.Properties.Appearance.BackColor = _theme.EditorBack;
                edit.Properties.Appearance.ForeColor = _theme.Text;
                edit.Properties.Appearance.BorderColor = _theme.Border;
                edit.Properties.Appearance.Options.UseBackColor = true;
                edit.Properties.Appearance.Options.UseForeColor = true;
                edit.Properties.Appearance.Options.UseBorderColor = true;
                edit.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 8.5F);
                edit.Properties.Appearance.Options.UseFont = true;
            }

            // The grid theme and chart redraw come last, so they use the palette set above.
            ApplyLabelColors();
            ApplyButtonStyles();
            ApplyTabStyles();
            ApplyGridTheme();
            InvalidateCharts();
        }
    }
}
