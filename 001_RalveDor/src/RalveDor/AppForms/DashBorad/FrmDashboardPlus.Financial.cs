/*
 * Builds the dashboard's Financial tab from white cards placed in a table layout. It then reorders
 * the main tab strip: Financial goes after Overview, a newly built Customers tab after Debts,
 * Suppliers after Customers, and Projects after Financial. The remaining tab pages get wrapped in
 * scroll panels. The small factories return a card panel and hand out its title label and content
 * control (labels, an empty host panel, or a grid) through out parameters, which the callers store
 * in form fields. The work runs between SuspendLayout and ResumeLayout, and the tab moves must run
 * in the order shown, because each move anchors on a page placed by the move before it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;

namespace RalveDor.AppForms.DashBorad
{
    public partial class FrmDashboardPlus
    {
        /// <summary>
        /// Returns without doing anything when tabMain is missing or the Financial page is already
        /// in the tab strip. A second call therefore cannot create a duplicate page or reshuffle
        /// the tabs again.
        /// </summary>
        private void BuildFinancialTab()
        {
            if (tabMain == null) return;
            if (tpFinancial != null && tabMain.TabPages.Contains(tpFinancial)) return;

            // Layout is suspended on both the form and the tab control. The many control
            // insertions and tab moves below then do not each trigger a layout pass.
            SuspendLayout();
            tabMain.SuspendLayout();
            try
            {
                tpFinancial = new XtraTabPage();
                scrollFinancial = new Panel();
                layoutFinancial = new TableLayoutPanel();
                lblFinancialStatus = new LabelControl();
                // The six KPI cards each hand back their title, value and hint labels into fields
                // that other code can update. The four chart cards hand back a title label and an
                // empty host panel.
                cardFinancialRevenue = CreateKpiCard("CardFinancialRevenue", "الإيرادات", out lblFinancialRevenueTitle, out lblFinancialRevenueValue, out lblFinancialRevenueHint);
                cardFinancialGrossProfit = CreateKpiCard("CardFinancialGrossProfit", "إجمالي الربح", out lblFinancialGrossProfitTitle, out lblFinancialGrossProfitValue, out lblFinancialGrossProfitHint);
                cardFinancialNetProfit = CreateKpiCard("CardFinancialNetProfit", "صافي الربح", out lblFinancialNetProfitTitle, out lblFinancialNetProfitValue, out lblFinancialNetProfitHint);
                cardFinancialAssets = CreateKpiCard("CardFinancialAssets", "الأصول", out lblFinancialAssetsTitle, out lblFinancialAssetsValue, out lblFinancialAssetsHint);
                cardFinancialLiabilities = CreateKpiCard("CardFinancialLiabilities", "الالتزامات", out lblFinancialLiabilitiesTitle, out lblFinancialLiabilitiesValue, out lblFinancialLiabilitiesHint);
                cardFinancialEquity = CreateKpiCard("CardFinancialEquity", "حقوق الملكية", out lblFinancialEquityTitle, out lblFinancialEquityValue, out lblFinancialEquityHint);
                cardFinancialIncome = CreateChartCard("CardFinancialIncome", "قائمة الدخل", out lblFinancialIncomeTitle, out chartFinancialIncome);
                cardFinancialPosition = CreateChartCard("CardFinancialPosition", "المركز المالي", out lblFinancialPositionTitle, out chartFinancialPosition);
                cardFinancialTrend = CreateChartCard("CardFinancialTrend", "الاتجاه الشهري", out lblFinancialTrendTitle, out chartFinancialTrend);
                cardFinancialRatios = CreateChartCard("CardFinancialRatios", "النِسَب المالية", out lblFinancialRatiosTitle, out chartFinancialRatios);
                // This call also assigns cardFinancialGrid, lblFinancialGridTitle, gcFinancial and
                // gvFinancial itself, so the assignment here stores the same panel it just built.
                cardFinancialGrid = CreateFinancialGridCard();

                tpFinancial.Name = "tpFinancial";
                tpFinancial.Padding = new Padding(0, 8, 0, 0);
                tpFinancial.Text = "المالية";
                tpFinancial.Size = new Size(1474, 596);

                scrollFinancial.Name = "scrollFinancial";
                scrollFinancial.Dock = DockStyle.Fill;
                scrollFinancial.AutoScroll = true;
                scrollFinancial.RightToLeft = RightToLeft.Yes;
                scrollFinancial.Padding = new Padding(0, 0, 0, 10);

                // The grid has three equal percent columns and five fixed rows: a 34 px status
                // strip, two 132 px KPI rows, a 360 px chart row, and a 430 px row for the ratios
                // chart plus the grid. The rows add up to 1088 px.
                layoutFinancial.Name = "layoutFinancial";
                layoutFinancial.ColumnCount = 3;
                layoutFinancial.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
                layoutFinancial.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
                layoutFinancial.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334f));
                layoutFinancial.RowCount = 5;
                layoutFinancial.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                layoutFinancial.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
                layoutFinancial.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
                layoutFinancial.RowStyles.Add(new RowStyle(SizeType.Absolute, 360F));
                layoutFinancial.RowStyles.Add(new RowStyle(SizeType.Absolute, 430F));
                layoutFinancial.Dock = DockStyle.Top;
                layoutFinancial.Location = new Point(0, 0);
                layoutFinancial.Margin = new Padding(0);
                layoutFinancial.Padding = new Padding(0, 0, 0, 10);
                layoutFinancial.RightToLeft = RightToLeft.Yes;
                layoutFinancial.Size = new Size(1450, 1106);
                // Controls.Add(control, column, row) fixes each card's cell. Row 4 holds the
                // ratios chart in column 0 and the grid card from column 1, and SetColumnSpan
                // widens the grid card to fill the last two columns.
                layoutFinancial.Controls.Add(lblFinancialStatus, 0, 0);
                layoutFinancial.Controls.Add(cardFinancialRevenue, 0, 1);
                layoutFinancial.Controls.Add(cardFinancialGrossProfit, 1, 1);
                layoutFinancial.Controls.Add(cardFinancialNetProfit, 2, 1);
                layoutFinancial.Controls.Add(cardFinancialAssets, 0, 2);
                layoutFinancial.Controls.Add(cardFinancialLiabilities, 1, 2);
                layoutFinancial.Controls.Add(cardFinancialEquity, 2, 2);
                layoutFinancial.Controls.Add(cardFinancialIncome, 0, 3);
                layoutFinancial.Controls.Add(cardFinancialPosition, 1, 3);
                layoutFinancial.Controls.Add(cardFinancialTrend, 2, 3);
                layoutFinancial.Controls.Add(cardFinancialRatios, 0, 4);
                layoutFinancial.Controls.Add(cardFinancialGrid, 1, 4);
                layoutFinancial.SetColumnSpan(cardFinancialGrid, 2);

                lblFinancialStatus.Name = "lblFinancialStatus";
                lblFinancialStatus.AutoSizeMode = LabelAutoSizeMode.Vertical;
                lblFinancialStatus.Appearance.Font = new Font("Cairo", 8.5F, FontStyle.Bold);
                lblFinancialStatus.Appearance.Options.UseFont = true;
                lblFinancialStatus.Dock = DockStyle.Fill;
                lblFinancialStatus.Text = "";
                // The status label spans all three columns, so it occupies the whole first row.
                layoutFinancial.SetColumnSpan(lblFinancialStatus, 3);

                scrollFinancial.Controls.Add(layoutFinancial);
                // 1106 is the height handed to BindScrollLayout for this layout. It matches the
                // Size set on layoutFinancial above.
                BindScrollLayout(scrollFinancial, layoutFinancial, 1106);
                tpFinancial.Controls.Add(scrollFinancial);

                // The Financial page is not in the tab strip until this call, which inserts it
                // directly after Overview.
                MoveTabPage(tpFinancial, tpOverview);

                // The Customers page only exists after BuildCustomersTab and is then placed after
                // Debts. Suppliers is anchored on Customers, so it must move after this. If the
                // order were reversed, MoveTabPage would find no anchor and append Suppliers at
                // the end.
                scrollCustomers = BuildCustomersTab();
                MoveTabPage(tpCustomers, tpDebts);
                RefreshSuppliersLayout();
                MoveTabPage(tpSuppliers, tpCustomers);

                // Projects is moved only if it is already shown. It is reinserted directly after
                // Financial, or at index 1 if Financial is absent, which can happen when
                // tpOverview was null and MoveTabPage returned early.
                if (tabMain.TabPages.Contains(tpProjects))
                {
                    tabMain.TabPages.Remove(tpProjects);
                    int insertIndex = tabMain.TabPages.Contains(tpFinancial) ? tabMain.TabPages.IndexOf(tpFinancial) + 1 : 1;
                    tabMain.TabPages.Insert(insertIndex, tpProjects);
                }

                // The remaining pages get scroll sections with a total height and per-row heights.
                // Financial and Customers are not passed here because their scroll panels were
                // built above. For the 880 px sections the rows add up exactly: 34 + 360 + 486 =
                // 880, and for Projects 34 + 118 + 360 + 384 + 384 = 1280.
                scrollOverview = CreateScrollableSection(tpOverview, layoutOverview, "scrollOverview", 1010, new float[] { 34F, 320F, 320F, 320F });
                scrollProjects = CreateScrollableSection(tpProjects, layoutProjects, "scrollProjects", 1280, new float[] { 34F, 118F, 360F, 384F, 384F });
                scrollCash = CreateScrollableSection(tpCash, layoutCash, "scrollCash", 880, new float[] { 34F, 360F, 486F });
                scrollDebts = CreateScrollableSection(tpDebts, layoutDebts, "scrollDebts", 880, new float[] { 34F, 360F, 486F });
                scrollItems = CreateScrollableSection(tpItems, layoutItems, "scrollItems", 880, new float[] { 34F, 360F, 486F });
                scrollCurrencies = CreateScrollableSection(tpCurrencies, layoutCurrencies, "scrollCurrencies", 880, new float[] { 34F, 360F, 486F });
                // Suppliers uses the same 34/360/486 rows that RefreshSuppliersLayout just set on
                // layoutSuppliers.
                scrollSuppliers = CreateScrollableSection(tpSuppliers, layoutSuppliers, "scrollSuppliers", 880, new float[] { 34F, 360F, 486F });
                scrollUsers = CreateScrollableSection(tpUsers, layoutUsers, "scrollUsers", 880, new float[] { 34F, 360F, 486F });
                scrollTime = CreateScrollableSection(tpTime, layoutTime, "scrollTime", 880, new float[] { 34F, 360F, 486F });

                // After all the reordering, Overview is selected explicitly so the dashboard opens
                // on it.
                tabMain.SelectedTabPage = tpOverview;
            }
            finally
            {
                // ResumeLayout(false) lifts the suspension without forcing an immediate layout
                // pass. This runs in finally, so layout is resumed even if building a card throws.
                tabMain.ResumeLayout(false);
                ResumeLayout(false);
            }
        }

        /// <summary>
        /// Places page directly after anchor in tabMain, removing it first if it is already
        /// present. The index is read after the removal, so it stays correct when page sat before
        /// anchor: with page at 1 and anchor at 3, anchor shifts to 2 and page is inserted at 3. If
        /// anchor is not shown, page goes to the end. If any argument or tabMain is null, nothing
        /// moves and a page not yet shown stays out of the strip.
        /// </summary>
        private void MoveTabPage(XtraTabPage page, XtraTabPage anchor)
        {
            if (page == null || anchor == null || tabMain == null) return;
            if (tabMain.TabPages.Contains(page))
                tabMain.TabPages.Remove(page);

            int targetIndex = tabMain.TabPages.Contains(anchor)
                ? tabMain.TabPages.IndexOf(anchor) + 1
                : tabMain.TabPages.Count;
            // Clamps the index to the valid insert range 0..Count before inserting.
            if (targetIndex < 0 || targetIndex > tabMain.TabPages.Count)
                targetIndex = tabMain.TabPages.Count;

            tabMain.TabPages.Insert(targetIndex, page);
        }

        /// <summary>
        /// Creates the Customers page and stores it and all its controls in form fields. It does
        /// not add the page to tabMain; the caller places it with MoveTabPage. The returned panel
        /// is the same one assigned to scrollCustomers.
        /// </summary>
        private Panel BuildCustomersTab()
        {
            tpCustomers = new XtraTabPage();
            scrollCustomers = new Panel();
            layoutCustomers = new TableLayoutPanel();
            lblCustomersStatus = new LabelControl();
            // The two chart cards share row 1, one per 50% column. The statistics grid card below
            // takes row 2 across both columns.
            cardCustomersTop = CreateChartCard("CardCustomersTop", "اعلى الزبائن", out lblCustomersTopTitle, out chartCustomersTop);
            cardCustomersBalance = CreateChartCard("CardCustomersBalance", "اعلى الزبائن رصيدا", out lblCustomersBalanceTitle, out chartCustomersBalance);
            cardGridCustomers = CreateGridCard("CardGridCustomers", "احصائية الزبائن", out lblGridCustomersTitle, out gcCustomers, out gvCustomers);

            tpCustomers.Name = "tpCustomers";
            tpCustomers.Padding = new Padding(0, 8, 0, 0);
            tpCustomers.Text = "الزبائن";
            tpCustomers.Size = new Size(1474, 596);

            scrollCustomers.Name = "scrollCustomers";
            scrollCustomers.Dock = DockStyle.Fill;
            scrollCustomers.AutoScroll = true;
            scrollCustomers.RightToLeft = RightToLeft.Yes;
            scrollCustomers.Padding = new Padding(0, 0, 0, 10);
            scrollCustomers.Margin = new Padding(0);

            // The rows are 34 + 360 + 486 = 880 px, the same height given to Size and to
            // BindScrollLayout below.
            layoutCustomers.Name = "layoutCustomers";
            layoutCustomers.BackColor = Color.White;
            layoutCustomers.ColumnCount = 2;
            layoutCustomers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            layoutCustomers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            layoutCustomers.RowCount = 3;
            layoutCustomers.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layoutCustomers.RowStyles.Add(new RowStyle(SizeType.Absolute, 360F));
            layoutCustomers.RowStyles.Add(new RowStyle(SizeType.Absolute, 486F));
            layoutCustomers.Dock = DockStyle.Top;
            layoutCustomers.Location = new Point(0, 0);
            layoutCustomers.Margin = new Padding(0);
            layoutCustomers.Padding = new Padding(0, 0, 0, 10);
            layoutCustomers.RightToLeft = RightToLeft.Yes;
            layoutCustomers.Size = new Size(1450, 880);
            layoutCustomers.Controls.Add(lblCustomersStatus, 0, 0);
            layoutCustomers.Controls.Add(cardCustomersTop, 0, 1);
            layoutCustomers.Controls.Add(cardCustomersBalance, 1, 1);
            layoutCustomers.Controls.Add(cardGridCustomers, 0, 2);
            layoutCustomers.SetColumnSpan(cardGridCustomers, 2);

            lblCustomersStatus.Name = "lblCustomersStatus";
            lblCustomersStatus.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCustomersStatus.Appearance.Font = new Font("Cairo", 8.5F, FontStyle.Bold);
            lblCustomersStatus.Appearance.Options.UseFont = true;
            lblCustomersStatus.Dock = DockStyle.Fill;
            lblCustomersStatus.Text = "";
            layoutCustomers.SetColumnSpan(lblCustomersStatus, 2);

            scrollCustomers.Controls.Add(layoutCustomers);
            BindScrollLayout(scrollCustomers, layoutCustomers, 880);
            tpCustomers.Controls.Add(scrollCustomers);
            return scrollCustomers;
        }

        /// <summary>
        /// Rebuilds an existing Suppliers layout into the same two-column, three-row shape as
        /// Customers, adding a new balance chart card beside the existing suppliers card. It does
        /// nothing unless layoutSuppliers, cardSuppliers and cardGridSuppliers have already been
        /// created elsewhere.
        /// </summary>
        private void RefreshSuppliersLayout()
        {
            if (layoutSuppliers == null || cardSuppliers == null || cardGridSuppliers == null) return;

            cardSuppliersBalance = CreateChartCard("CardSuppliersBalance", "اعلى الموردين رصيدا", out lblSuppliersBalanceTitle, out chartSuppliersBalance);
            lblSuppliersTitle.Text = "اعلى الموردين";
            lblGridSuppliersTitle.Text = "احصائية الموردين";

            layoutSuppliers.SuspendLayout();
            try
            {
                // The three existing controls are taken out before the styles are cleared.
                // Controls.Add(control, column, row) below can then place each one in its new
                // cell.
                layoutSuppliers.Controls.Remove(lblSuppliersStatus);
                layoutSuppliers.Controls.Remove(cardSuppliers);
                layoutSuppliers.Controls.Remove(cardGridSuppliers);

                layoutSuppliers.BackColor = Color.White;
                layoutSuppliers.ColumnStyles.Clear();
                layoutSuppliers.RowStyles.Clear();
                // ColumnCount and RowCount are set after the style lists are cleared. The two 50%
                // columns and three fixed rows added next are then the only styles.
                layoutSuppliers.ColumnCount = 2;
                layoutSuppliers.RowCount = 3;
                layoutSuppliers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layoutSuppliers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layoutSuppliers.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                layoutSuppliers.RowStyles.Add(new RowStyle(SizeType.Absolute, 360F));
                layoutSuppliers.RowStyles.Add(new RowStyle(SizeType.Absolute, 486F));

                layoutSuppliers.Controls.Add(lblSuppliersStatus, 0, 0);
                layoutSuppliers.SetColumnSpan(lblSuppliersStatus, 2);
                layoutSuppliers.Controls.Add(cardSuppliers, 0, 1);
                layoutSuppliers.Controls.Add(cardSuppliersBalance, 1, 1);
                // The statistics grid moves to row 2 and spans both columns, below the two charts
                // in row 1.
                layoutSuppliers.Controls.Add(cardGridSuppliers, 0, 2);
                layoutSuppliers.SetColumnSpan(cardGridSuppliers, 2);
            }
            finally
            {
                layoutSuppliers.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Builds a white borderless card with a centred title docked on top and a read-only grid
        /// filling the rest. Names derive from prefix: "CardGridCustomers" gives the card that
        /// name, the label "lblCardGridCustomersTitle", the grid "gcCardGridCustomers" and the view
        /// "gvCardGridCustomers".
        /// </summary>
        private PanelControl CreateGridCard(string prefix, string title, out LabelControl titleLabel, out GridControl grid, out GridView view)
        {
            PanelControl card = new PanelControl();
            card.Name = prefix;
            card.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            card.BackColor = Color.White;
            card.Appearance.BackColor = Color.White;
            card.Appearance.Options.UseBackColor = true;
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(7);
            card.Padding = new Padding(14, 12, 14, 14);

            titleLabel = new LabelControl();
            titleLabel.Name = "lbl" + prefix + "Title";
            titleLabel.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            titleLabel.Appearance.Options.UseFont = true;
            titleLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            titleLabel.Appearance.Options.UseTextOptions = true;
            titleLabel.AutoSizeMode = LabelAutoSizeMode.Vertical;
            titleLabel.Dock = DockStyle.Top;
            titleLabel.Height = 34;
            titleLabel.Text = title;

            grid = new GridControl();
            view = new GridView();
            ((System.ComponentModel.ISupportInitialize)(grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(view)).BeginInit();
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "gc" + prefix;
            grid.RightToLeft = RightToLeft.Yes;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // The view is registered in the grid's ViewCollection and set as MainView, and it
            // points back to the grid. It is read-only, with no group panel or row indicator.
            view.GridControl = grid;
            view.Name = "gv" + prefix;
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.OptionsView.ShowIndicator = false;

            // The Fill-docked grid is added before the Top-docked title. WinForms docks
            // later-added controls first, so the title claims the top 34 px and the grid fills
            // what is left.
            card.Controls.Add(grid);
            card.Controls.Add(titleLabel);
            ((System.ComponentModel.ISupportInitialize)(view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(grid)).EndInit();
            return card;
        }

        /// <summary>
        /// Builds a KPI card of three stacked labels: a title, a large value that starts at "0",
        /// and a hint that starts empty. The caller receives all three to update.
        /// </summary>
        private PanelControl CreateKpiCard(string prefix, string title, out LabelControl titleLabel, out LabelControl valueLabel, out LabelControl hintLabel)
        {
            PanelControl card = new PanelControl { Name = prefix, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder, BackColor = Color.White };
            card.Appearance.BackColor = Color.White;
            card.Appearance.Options.UseBackColor = true;
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(7);
            card.Padding = new Padding(18, 14, 18, 14);

            titleLabel = new LabelControl { Name = "lbl" + prefix + "Title", Appearance = { Font = new Font("Cairo", 10F, FontStyle.Bold), Options = { UseFont = true } }, AutoSizeMode = LabelAutoSizeMode.Vertical, Dock = DockStyle.Top, Height = 30, Text = title };
            valueLabel = new LabelControl { Name = "lbl" + prefix + "Value", Appearance = { Font = new Font("Cairo", 16F, FontStyle.Bold), Options = { UseFont = true } }, AutoSizeMode = LabelAutoSizeMode.Vertical, Dock = DockStyle.Top, Height = 42, Text = "0" };
            hintLabel = new LabelControl { Name = "lbl" + prefix + "Hint", Appearance = { Font = new Font("Cairo", 8.5F, FontStyle.Bold), Options = { UseFont = true } }, AutoSizeMode = LabelAutoSizeMode.Vertical, Dock = DockStyle.Fill, Text = "" };

            // Adding in the order hint, value, title docks the title first at the top, then the
            // value beneath it. The Fill-docked hint takes the remaining space, which places the
            // value 30 px down and gives it 42 px of height.
            card.Controls.Add(hintLabel);
            card.Controls.Add(valueLabel);
            card.Controls.Add(titleLabel);
            return card;
        }

        /// <summary>
        /// Builds a chart card whose body is an empty host panel named "host" plus prefix. Callers
        /// get the panel through host and put their content into it.
        /// </summary>
        private PanelControl CreateChartCard(string prefix, string title, out LabelControl titleLabel, out Panel host)
        {
            PanelControl card = new PanelControl { Name = prefix, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder, BackColor = Color.White };
            card.Appearance.BackColor = Color.White;
            card.Appearance.Options.UseBackColor = true;
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(7);
            card.Padding = new Padding(14, 12, 14, 14);

            titleLabel = new LabelControl { Name = "lbl" + prefix + "Title", Appearance = { Font = new Font("Cairo", 10F, FontStyle.Bold), Options = { UseFont = true } }, AutoSizeMode = LabelAutoSizeMode.Vertical, Dock = DockStyle.Top, Height = 34, Text = title };
            titleLabel.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            titleLabel.Appearance.Options.UseTextOptions = true;
            host = new Panel { Name = "host" + prefix, Dock = DockStyle.Fill, Margin = new Padding(0) };
            // As with the grid card, the Fill host is added before the Top title so the title
            // docks first.
            card.Controls.Add(host);
            card.Controls.Add(titleLabel);
            return card;
        }

        /// <summary>
        /// Builds the Financial grid card directly into the form's fields instead of out
        /// parameters, and returns the same panel. Its title text is the same as the income chart
        /// card's.
        /// </summary>
        private PanelControl CreateFinancialGridCard()
        {
            cardFinancialGrid = new PanelControl();
            lblFinancialGridTitle = new LabelControl();
            gcFinancial = new GridControl();
            gvFinancial = new GridView();
            ((System.ComponentModel.ISupportInitialize)(gcFinancial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gvFinancial)).BeginInit();

            cardFinancialGrid.Name = "CardFinancialGrid";
            cardFinancialGrid.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            cardFinancialGrid.BackColor = Color.White;
            cardFinancialGrid.Appearance.BackColor = Color.White;
            cardFinancialGrid.Appearance.Options.UseBackColor = true;
            cardFinancialGrid.Dock = DockStyle.Fill;
            cardFinancialGrid.Margin = new Padding(7);
            cardFinancialGrid.Padding = new Padding(14, 12, 14, 14);

            lblFinancialGridTitle.Name = "lblFinancialGridTitle";
            lblFinancialGridTitle.Appearance.Font = new Font("Cairo", 10F, FontStyle.Bold);
            lblFinancialGridTitle.Appearance.Options.UseFont = true;
            lblFinancialGridTitle.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            lblFinancialGridTitle.Appearance.Options.UseTextOptions = true;
            lblFinancialGridTitle.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblFinancialGridTitle.Dock = DockStyle.Top;
            lblFinancialGridTitle.Height = 34;
            lblFinancialGridTitle.Text = "قائمة الدخل";

            gcFinancial.Dock = DockStyle.Fill;
            // Location is set, but Dock Fill decides the grid's final bounds inside the card.
            gcFinancial.Location = new Point(14, 46);
            gcFinancial.MainView = gvFinancial;
            gcFinancial.Name = "gcFinancial";
            gcFinancial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvFinancial });

            gvFinancial.GridControl = gcFinancial;
            gvFinancial.Name = "gvFinancial";
            gvFinancial.OptionsBehavior.Editable = false;
            gvFinancial.OptionsView.ShowGroupPanel = false;
            gvFinancial.OptionsView.ShowIndicator = false;

            // The grid is added before the Top-docked title so the title docks first and the grid
            // fills the area below it.
            cardFinancialGrid.Controls.Add(gcFinancial);
            cardFinancialGrid.Controls.Add(lblFinancialGridTitle);
            ((System.ComponentModel.ISupportInitialize)(gvFinancial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gcFinancial)).EndInit();
            return cardFinancialGrid;
        }
    }
}
