namespace RalveDor.AppForms.DashBorad
{
    partial class FrmDashboardPlus
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel root, kpiTable, layoutFinancial, layoutOverview, layoutCash, layoutDebts, layoutCustomers,
            layoutItems, layoutCurrencies, layoutSuppliers, layoutUsers, layoutTime, layoutProjects;
        private System.Windows.Forms.Panel scrollFinancial, scrollOverview, scrollCash, scrollDebts, scrollCustomers, scrollItems,
            scrollCurrencies, scrollSuppliers, scrollUsers, scrollTime, scrollProjects;
        private System.Windows.Forms.Panel chartFinancialIncome, chartFinancialPosition, chartFinancialTrend, chartFinancialRatios, chartCashFlow,
            chartRevenueExpense, chartSalesByCategory, chartDailyTrend, chartSlowItems, chartInventoryDetails, chartUsers, chartProfitAnalysis,
            chartInventoryMix, chartCashDaily, chartPaymentMethods, chartDebtAging, chartDebtTop, chartCustomersTop, chartCustomersBalance,
            chartTopItems, chartBottomItems, chartCurrencies, chartSuppliers, chartSuppliersBalance, chartUsersTab, chartTimeTrend,
            chartProjectTopProfit, chartProjectLowProfit, chartProjectCostCenters, chartProjectCompletion, chartProjectStatus;
        private DevExpress.XtraGrid.GridControl gcFinancial, gcCash, gcDebts, gcCustomers, gcItems, gcCurrencies, gcSuppliers, gcUsers, gcTime, gcProjects;
        private DevExpress.XtraGrid.Views.Grid.GridView gvFinancial, gvCash, gvDebts, gvCustomers, gvItems, gvCurrencies, gvSuppliers, gvUsers, gvTime, gvProjects;
        private DevExpress.XtraTab.XtraTabControl tabMain;
        private DevExpress.XtraTab.XtraTabPage tpOverview, tpFinancial, tpCash, tpDebts, tpCustomers, tpItems, tpCurrencies, tpSuppliers, tpUsers, tpTime, tpProjects;
        private DevExpress.XtraEditors.PanelControl cardSales, cardExpenses, cardGross, cardNet, cardKpiCash, cardKpiReceivables, cardKpiPayables,
            cardKpiInventory, cardProfitAnalysis, cardRevenueExpense, cardFinancialRevenue, cardFinancialGrossProfit, cardFinancialNetProfit,
            cardFinancialAssets, cardFinancialLiabilities, cardFinancialEquity, cardFinancialIncome, cardFinancialPosition, cardFinancialTrend,
            cardFinancialRatios, cardFinancialGrid, cardProjectRevenue, cardProjectExpenses, cardProjectWip, cardProjectProfit, cardProjectTopProfit,
            cardProjectLowProfit, cardCustomersTop, cardCustomersBalance, cardGridCustomers, cardSuppliers, cardSuppliersBalance, cardGridSuppliers;
        private DevExpress.XtraEditors.LabelControl lblOverviewStatus, lblFinancialStatus, lblCashStatus, lblDebtsStatus, lblCustomersStatus,
            lblItemsStatus, lblCurrenciesStatus, lblSuppliersStatus, lblUsersStatus, lblTimeStatus, lblProjectsStatus,
            lblSalesIcon, lblSalesTitle, lblSalesValue, lblSalesChange, lblExpensesIcon, lblExpensesTitle, lblExpensesValue, lblExpensesChange,
            lblGrossIcon, lblGrossTitle, lblGrossValue, lblGrossChange, lblNetIcon, lblNetTitle, lblNetValue, lblNetChange,
            lblKpiCashIcon, lblKpiCashTitle, lblKpiCashValue, lblKpiCashHint, lblKpiReceivablesIcon, lblKpiReceivablesTitle, lblKpiReceivablesValue,
            lblKpiReceivablesHint, lblKpiPayablesIcon, lblKpiPayablesTitle, lblKpiPayablesValue, lblKpiPayablesHint,
            lblKpiInventoryIcon, lblKpiInventoryTitle, lblKpiInventoryValue, lblKpiInventoryHint,
            lblFinancialRevenueTitle, lblFinancialRevenueValue, lblFinancialRevenueHint, lblFinancialGrossProfitTitle, lblFinancialGrossProfitValue,
            lblFinancialGrossProfitHint, lblFinancialNetProfitTitle, lblFinancialNetProfitValue, lblFinancialNetProfitHint,
            lblFinancialAssetsTitle, lblFinancialAssetsValue, lblFinancialAssetsHint, lblFinancialLiabilitiesTitle, lblFinancialLiabilitiesValue,
            lblFinancialLiabilitiesHint, lblFinancialEquityTitle, lblFinancialEquityValue, lblFinancialEquityHint, lblFinancialIncomeTitle,
            lblFinancialPositionTitle, lblFinancialTrendTitle, lblFinancialRatiosTitle, lblFinancialGridTitle,
            lblProjectRevenueTitle, lblProjectRevenueValue, lblProjectRevenueHint, lblProjectExpensesTitle, lblProjectExpensesValue, lblProjectExpensesHint,
            lblProjectWipTitle, lblProjectWipValue, lblProjectWipHint, lblProjectProfitTitle, lblProjectProfitValue, lblProjectProfitHint,
            lblCustomersTopTitle, lblCustomersBalanceTitle, lblGridCustomersTitle, lblSuppliersTitle, lblSuppliersBalanceTitle, lblGridSuppliersTitle;
        private DevExpress.XtraEditors.DateEdit deFrom, deTo;
        private DevExpress.XtraEditors.ComboBoxEdit cboPeriod, cboRegion, cboCentralOrder;
        private DevExpress.XtraEditors.LookUpEdit lueStore;
        private DevExpress.XtraEditors.SimpleButton btnRefresh, btnTheme;

        /// <summary>
        /// Builds the filter bar, the KPI row and the tab pages with their cards. The financial and
        /// customers pages are built in code (BuildFinancialTab), which also wraps each layout here
        /// in its scroll panel. Captions are the control names: the texts are not in the repo.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();

            deFrom = new DevExpress.XtraEditors.DateEdit { Name = "deFrom", Width = 120 };
            deTo = new DevExpress.XtraEditors.DateEdit { Name = "deTo", Width = 120 };
            cboPeriod = new DevExpress.XtraEditors.ComboBoxEdit { Name = "cboPeriod", Width = 110 };
            lueStore = new DevExpress.XtraEditors.LookUpEdit { Name = "lueStore", Width = 160 };
            cboRegion = new DevExpress.XtraEditors.ComboBoxEdit { Name = "cboRegion", Width = 110 };
            cboCentralOrder = new DevExpress.XtraEditors.ComboBoxEdit { Name = "cboCentralOrder", Width = 110 };
            btnRefresh = new DevExpress.XtraEditors.SimpleButton { Name = "btnRefresh", Text = "btnRefresh", Width = 100 };
            btnTheme = new DevExpress.XtraEditors.SimpleButton { Name = "btnTheme", Width = 100 };
            System.Windows.Forms.FlowLayoutPanel filterBar = new System.Windows.Forms.FlowLayoutPanel { Name = "filterBar", Dock = System.Windows.Forms.DockStyle.Fill, RightToLeft = System.Windows.Forms.RightToLeft.Yes };
            filterBar.Controls.AddRange(new System.Windows.Forms.Control[] { deFrom, deTo, cboPeriod, lueStore, cboRegion, cboCentralOrder, btnRefresh, btnTheme });

            kpiTable = NewLayout("kpiTable", 4, 2);
            cardSales = CreateKpiCard("CardSales", "CardSales", out lblSalesTitle, out lblSalesValue, out lblSalesChange);
            cardExpenses = CreateKpiCard("CardExpenses", "CardExpenses", out lblExpensesTitle, out lblExpensesValue, out lblExpensesChange);
            cardGross = CreateKpiCard("CardGross", "CardGross", out lblGrossTitle, out lblGrossValue, out lblGrossChange);
            cardNet = CreateKpiCard("CardNet", "CardNet", out lblNetTitle, out lblNetValue, out lblNetChange);
            cardKpiCash = CreateKpiCard("CardKpiCash", "CardKpiCash", out lblKpiCashTitle, out lblKpiCashValue, out lblKpiCashHint);
            cardKpiReceivables = CreateKpiCard("CardKpiReceivables", "CardKpiReceivables", out lblKpiReceivablesTitle, out lblKpiReceivablesValue, out lblKpiReceivablesHint);
            cardKpiPayables = CreateKpiCard("CardKpiPayables", "CardKpiPayables", out lblKpiPayablesTitle, out lblKpiPayablesValue, out lblKpiPayablesHint);
            cardKpiInventory = CreateKpiCard("CardKpiInventory", "CardKpiInventory", out lblKpiInventoryTitle, out lblKpiInventoryValue, out lblKpiInventoryHint);
            lblSalesIcon = AddIcon(cardSales); lblExpensesIcon = AddIcon(cardExpenses); lblGrossIcon = AddIcon(cardGross); lblNetIcon = AddIcon(cardNet);
            lblKpiCashIcon = AddIcon(cardKpiCash); lblKpiReceivablesIcon = AddIcon(cardKpiReceivables);
            lblKpiPayablesIcon = AddIcon(cardKpiPayables); lblKpiInventoryIcon = AddIcon(cardKpiInventory);
            kpiTable.Controls.AddRange(new System.Windows.Forms.Control[] { cardSales, cardExpenses, cardGross, cardNet, cardKpiCash, cardKpiReceivables, cardKpiPayables, cardKpiInventory });

            tabMain = new DevExpress.XtraTab.XtraTabControl { Name = "tabMain", Dock = System.Windows.Forms.DockStyle.Fill };

            tpOverview = NewTab("tpOverview", out layoutOverview, out lblOverviewStatus, 3);
            cardRevenueExpense = CreateChartCard("CardRevenueExpense", "CardRevenueExpense", out _, out chartRevenueExpense);
            cardProfitAnalysis = CreateChartCard("CardProfitAnalysis", "CardProfitAnalysis", out _, out chartProfitAnalysis);
            layoutOverview.Controls.AddRange(new System.Windows.Forms.Control[] {
                CreateChartCard("CardCashFlow", "CardCashFlow", out _, out chartCashFlow), cardRevenueExpense,
                CreateChartCard("CardSalesByCategory", "CardSalesByCategory", out _, out chartSalesByCategory),
                CreateChartCard("CardDailyTrend", "CardDailyTrend", out _, out chartDailyTrend),
                CreateChartCard("CardSlowItems", "CardSlowItems", out _, out chartSlowItems),
                CreateChartCard("CardInventoryDetails", "CardInventoryDetails", out _, out chartInventoryDetails),
                CreateChartCard("CardUsers", "CardUsers", out _, out chartUsers), cardProfitAnalysis,
                CreateChartCard("CardInventoryMix", "CardInventoryMix", out _, out chartInventoryMix) });

            tpCash = NewChartsAndGridTab("tpCash", "Cash", out layoutCash, out lblCashStatus, out chartCashDaily, out chartPaymentMethods, true, out gcCash, out gvCash);
            tpDebts = NewChartsAndGridTab("tpDebts", "Debts", out layoutDebts, out lblDebtsStatus, out chartDebtAging, out chartDebtTop, true, out gcDebts, out gvDebts);
            tpItems = NewChartsAndGridTab("tpItems", "Items", out layoutItems, out lblItemsStatus, out chartTopItems, out chartBottomItems, true, out gcItems, out gvItems);
            tpCurrencies = NewChartsAndGridTab("tpCurrencies", "Currencies", out layoutCurrencies, out lblCurrenciesStatus, out chartCurrencies, out _, false, out gcCurrencies, out gvCurrencies);
            tpUsers = NewChartsAndGridTab("tpUsers", "UsersTab", out layoutUsers, out lblUsersStatus, out chartUsersTab, out _, false, out gcUsers, out gvUsers);
            tpTime = NewChartsAndGridTab("tpTime", "Time", out layoutTime, out lblTimeStatus, out chartTimeTrend, out _, false, out gcTime, out gvTime);

            // Suppliers starts with one chart card and the grid card; RefreshSuppliersLayout adds
            // the balance card beside the chart.
            tpSuppliers = NewTab("tpSuppliers", out layoutSuppliers, out lblSuppliersStatus, 2);
            cardSuppliers = CreateChartCard("CardSuppliers", "CardSuppliers", out lblSuppliersTitle, out chartSuppliers);
            cardGridSuppliers = CreateGridCard("CardGridSuppliers", "CardGridSuppliers", out lblGridSuppliersTitle, out gcSuppliers, out gvSuppliers);
            layoutSuppliers.Controls.Add(cardSuppliers, 0, 1);
            layoutSuppliers.Controls.Add(cardGridSuppliers, 0, 2);
            layoutSuppliers.SetColumnSpan(cardGridSuppliers, 2);

            tpProjects = NewTab("tpProjects", out layoutProjects, out lblProjectsStatus, 4);
            cardProjectRevenue = CreateKpiCard("CardProjectRevenue", "CardProjectRevenue", out lblProjectRevenueTitle, out lblProjectRevenueValue, out lblProjectRevenueHint);
            cardProjectExpenses = CreateKpiCard("CardProjectExpenses", "CardProjectExpenses", out lblProjectExpensesTitle, out lblProjectExpensesValue, out lblProjectExpensesHint);
            cardProjectWip = CreateKpiCard("CardProjectWip", "CardProjectWip", out lblProjectWipTitle, out lblProjectWipValue, out lblProjectWipHint);
            cardProjectProfit = CreateKpiCard("CardProjectProfit", "CardProjectProfit", out lblProjectProfitTitle, out lblProjectProfitValue, out lblProjectProfitHint);
            cardProjectTopProfit = CreateChartCard("CardProjectTopProfit", "CardProjectTopProfit", out _, out chartProjectTopProfit);
            cardProjectLowProfit = CreateChartCard("CardProjectLowProfit", "CardProjectLowProfit", out _, out chartProjectLowProfit);
            System.Windows.Forms.Control gridProjects = CreateGridCard("CardGridProjects", "CardGridProjects", out _, out gcProjects, out gvProjects);
            layoutProjects.Controls.AddRange(new System.Windows.Forms.Control[] {
                cardProjectRevenue, cardProjectExpenses, cardProjectWip, cardProjectProfit, cardProjectTopProfit, cardProjectLowProfit,
                CreateChartCard("CardProjectCostCenters", "CardProjectCostCenters", out _, out chartProjectCostCenters),
                CreateChartCard("CardProjectCompletion", "CardProjectCompletion", out _, out chartProjectCompletion),
                CreateChartCard("CardProjectStatus", "CardProjectStatus", out _, out chartProjectStatus), gridProjects });
            layoutProjects.SetColumnSpan(gridProjects, 3);

            tabMain.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { tpOverview, tpProjects, tpCash, tpDebts, tpSuppliers, tpItems, tpCurrencies, tpUsers, tpTime });

            root = NewLayout("root", 1, 0);
            root.Dock = System.Windows.Forms.DockStyle.Fill;
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 290F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            root.Controls.Add(filterBar, 0, 0);
            root.Controls.Add(kpiTable, 0, 1);
            root.Controls.Add(tabMain, 0, 2);

            Name = "FrmDashboardPlus";
            ClientSize = new System.Drawing.Size(1500, 960);
            Controls.Add(root);
            ResumeLayout(false);
        }

        private static System.Windows.Forms.TableLayoutPanel NewLayout(string name, int columns, int rows)
        {
            System.Windows.Forms.TableLayoutPanel layout = new System.Windows.Forms.TableLayoutPanel { Name = name, Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = columns, RowCount = rows };
            for (int i = 0; i < columns; i++)
                layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F / columns));
            return layout;
        }

        private static DevExpress.XtraTab.XtraTabPage NewTab(string name, out System.Windows.Forms.TableLayoutPanel layout, out DevExpress.XtraEditors.LabelControl status, int columns)
        {
            DevExpress.XtraTab.XtraTabPage page = new DevExpress.XtraTab.XtraTabPage { Name = name, Text = name };
            layout = NewLayout("layout" + name.Substring(2), columns, 0);
            status = new DevExpress.XtraEditors.LabelControl { Name = "lbl" + name.Substring(2) + "Status", Dock = System.Windows.Forms.DockStyle.Fill };
            layout.Controls.Add(status, 0, 0);
            layout.SetColumnSpan(status, columns);
            page.Controls.Add(layout);
            return page;
        }

        private DevExpress.XtraTab.XtraTabPage NewChartsAndGridTab(string name, string prefix, out System.Windows.Forms.TableLayoutPanel layout, out DevExpress.XtraEditors.LabelControl status,
            out System.Windows.Forms.Panel mainChart, out System.Windows.Forms.Panel secondChart, bool withSecond, out DevExpress.XtraGrid.GridControl grid, out DevExpress.XtraGrid.Views.Grid.GridView view)
        {
            DevExpress.XtraTab.XtraTabPage page = NewTab(name, out layout, out status, 2);
            layout.Controls.Add(CreateChartCard("Card" + prefix + "Main", "Card" + prefix + "Main", out _, out mainChart), 0, 1);
            secondChart = null;
            if (withSecond)
                layout.Controls.Add(CreateChartCard("Card" + prefix + "Second", "Card" + prefix + "Second", out _, out secondChart), 1, 1);
            System.Windows.Forms.Control gridCard = CreateGridCard("CardGrid" + prefix, "CardGrid" + prefix, out _, out grid, out view);
            layout.Controls.Add(gridCard, 0, 2);
            layout.SetColumnSpan(gridCard, 2);
            return page;
        }

        private static DevExpress.XtraEditors.LabelControl AddIcon(DevExpress.XtraEditors.PanelControl card)
        {
            DevExpress.XtraEditors.LabelControl icon = new DevExpress.XtraEditors.LabelControl { Name = "lbl" + card.Name + "Icon", Dock = System.Windows.Forms.DockStyle.Right, Width = 30 };
            card.Controls.Add(icon);
            return icon;
        }

        private void ApplyLabelColors()
        {
            // KPIs
            lblSalesIcon.Appearance.ForeColor = _theme.Primary;
            lblSalesTitle.Appearance.ForeColor = _theme.Primary;

            lblExpensesIcon.Appearance.ForeColor = _theme.Danger;
            lblExpensesTitle.Appearance.ForeColor = _theme.Danger;

            lblGrossIcon.Appearance.ForeColor = _theme.Success;
            lblGrossTitle.Appearance.ForeColor = _theme.Success;

            lblNetIcon.Appearance.ForeColor = _theme.Purple;
            lblNetTitle.Appearance.ForeColor = _theme.Purple;

            lblKpiCashIcon.Appearance.ForeColor = _theme.Primary;
            lblKpiCashTitle.Appearance.ForeColor = _theme.Primary;

            lblKpiReceivablesIcon.Appearance.ForeColor = _theme.Success;
            lblKpiReceivablesTitle.Appearance.ForeColor = _theme.Success;

            lblKpiPayablesIcon.Appearance.ForeColor = _theme.Danger;
            lblKpiPayablesTitle.Appearance.ForeColor = _theme.Danger;

            lblKpiInventoryIcon.Appearance.ForeColor = _theme.Purple;
            lblKpiInventoryTitle.Appearance.ForeColor = _theme.Purple;

            lblFinancialRevenueTitle.Appearance.ForeColor = _theme.Primary;
            lblFinancialAssetsTitle.Appearance.ForeColor = _theme.Primary;

            lblFinancialGrossProfitTitle.Appearance.ForeColor = _theme.Success;
            lblFinancialEquityTitle.Appearance.ForeColor = _theme.Success;

            lblFinancialNetProfitTitle.Appearance.ForeColor = _theme.Purple;
            lblFinancialLiabilitiesTitle.Appearance.ForeColor = _theme.Danger;

            if (lblCustomersTopTitle != null)
                lblCustomersTopTitle.Appearance.ForeColor = _theme.Primary;

            if (lblCustomersBalanceTitle != null)
                lblCustomersBalanceTitle.Appearance.ForeColor = _theme.Danger;

            if (lblGridCustomersTitle != null)
                lblGridCustomersTitle.Appearance.ForeColor = _theme.Text;

            if (lblSuppliersTitle != null)
                lblSuppliersTitle.Appearance.ForeColor = _theme.Primary;

            if (lblSuppliersBalanceTitle != null)
                lblSuppliersBalanceTitle.Appearance.ForeColor = _theme.Danger;

            foreach (var lbl in new[]
            {
                lblSalesIcon, lblSalesTitle,
                lblExpensesIcon, lblExpensesTitle,
                lblGrossIcon, lblGrossTitle,
                lblNetIcon, lblNetTitle,
                lblKpiCashIcon, lblKpiCashTitle,
                lblKpiReceivablesIcon, lblKpiReceivablesTitle,
                lblKpiPayablesIcon, lblKpiPayablesTitle,
                lblKpiInventoryIcon, lblKpiInventoryTitle,
                lblFinancialRevenueTitle,
                lblFinancialAssetsTitle,
                lblFinancialGrossProfitTitle,
                lblFinancialEquityTitle,
                lblFinancialNetProfitTitle,
                lblFinancialLiabilitiesTitle,
                lblCustomersTopTitle,
                lblCustomersBalanceTitle,
                lblGridCustomersTitle,
                lblSuppliersTitle,
                lblSuppliersBalanceTitle
            })
            {
                if (lbl != null)
                    lbl.Appearance.Options.UseForeColor = true;
            }
        }

        private void ApplyButtonStyles()
        {
            // Refresh
            btnRefresh.Appearance.BackColor = _theme.Primary;
            btnRefresh.Appearance.ForeColor = System.Drawing.Color.White;
            btnRefresh.Appearance.BorderColor = _theme.Primary;

            btnRefresh.Appearance.Options.UseBackColor = true;
            btnRefresh.Appearance.Options.UseForeColor = true;
            btnRefresh.Appearance.Options.UseBorderColor = true;

            // Theme
            btnTheme.Appearance.BackColor = _theme.CardBack;
            btnTheme.Appearance.ForeColor = _theme.Text;
            btnTheme.Appearance.BorderColor = _theme.Border;

            btnTheme.Appearance.Options.UseBackColor = true;
            btnTheme.Appearance.Options.UseForeColor = true;
            btnTheme.Appearance.Options.UseBorderColor = true;
        }

        private void ApplyTabStyles()
        {
            tabMain.Appearance.BackColor = _theme.FormBack;
            tabMain.Appearance.ForeColor = _theme.Text;
            tabMain.Appearance.Options.UseBackColor = true;
            tabMain.Appearance.Options.UseForeColor = true;

            tabMain.AppearancePage.Header.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F, System.Drawing.FontStyle.Bold);
            tabMain.AppearancePage.Header.Options.UseFont = true;

            tabMain.AppearancePage.HeaderActive.BackColor = _theme.Primary;
            tabMain.AppearancePage.HeaderActive.ForeColor = System.Drawing.Color.White;
            tabMain.AppearancePage.HeaderActive.Options.UseBackColor = true;
            tabMain.AppearancePage.HeaderActive.Options.UseForeColor = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
