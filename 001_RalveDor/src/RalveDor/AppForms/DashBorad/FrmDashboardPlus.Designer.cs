namespace RalveDor.AppForms.DashBorad
{
    partial class FrmDashboardPlus
    {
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
