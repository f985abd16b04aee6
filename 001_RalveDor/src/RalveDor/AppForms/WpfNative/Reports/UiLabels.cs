/*
 * Holds a flat set of string constants grouped by prefix: account report filters, balance sheet
 * and statement, date filter, filter bar chips, inventory ledger, KPI dashboard, report lookup and
 * statement grid columns. Each constant is set by nameof to its own identifier. Because they are
 * const, callers get the value at compile time and can use them in switch labels and attribute
 * arguments.
 */
namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden-string holder named by FrmKpiDashboardWpfHost.cs: each member returns its own name; nothing is decoded.</summary>
    internal static class UiLabels
    {
        /// <summary>
        /// Every value equals its member name, so renaming a member changes the string that callers
        /// see and compare against. The values are all distinct because the identifiers are.
        /// </summary>
        internal const string AccReportFilter_AccountName_Label = nameof(AccReportFilter_AccountName_Label);
        internal const string AccReportFilter_Account_Label = nameof(AccReportFilter_Account_Label);
        internal const string AccReportFilter_CostCenter_Label = nameof(AccReportFilter_CostCenter_Label);
        internal const string AccReportFilter_Date_Label = nameof(AccReportFilter_Date_Label);
        internal const string AccReportFilter_FiscalPeriod_Label = nameof(AccReportFilter_FiscalPeriod_Label);
        /// <summary>
        /// BalanceSheet_ and BalanceStatement_ are different prefixes, so code that looks up one
        /// group by prefix will not pick up the other.
        /// </summary>
        internal const string BalanceSheet_Range_To = nameof(BalanceSheet_Range_To);
        internal const string BalanceSheet_Scope_All = nameof(BalanceSheet_Scope_All);
        internal const string BalanceStatement_Chip_Range = nameof(BalanceStatement_Chip_Range);
        internal const string DateFilter_DateRange_Label = nameof(DateFilter_DateRange_Label);
        internal const string DateFilter_FiscalYear_Label = nameof(DateFilter_FiscalYear_Label);
        /// <summary>
        /// FilterBar_Chip_Sort and FrmInventoryLedger_Chip_Sort below are two different members
        /// with two different values, so a caller matching one will not match the other.
        /// </summary>
        internal const string FilterBar_Chip_Cost = nameof(FilterBar_Chip_Cost);
        internal const string FilterBar_Chip_CostCenter = nameof(FilterBar_Chip_CostCenter);
        internal const string FilterBar_Chip_FundAccount = nameof(FilterBar_Chip_FundAccount);
        internal const string FilterBar_Chip_Movements = nameof(FilterBar_Chip_Movements);
        internal const string FilterBar_Chip_Period = nameof(FilterBar_Chip_Period);
        internal const string FilterBar_Chip_Sort = nameof(FilterBar_Chip_Sort);
        internal const string FilterBar_Chip_Stale = nameof(FilterBar_Chip_Stale);
        /// <summary>
        /// The FrmInventoryLedger group covers the account picker, chips, columns, empty state,
        /// load error and titles. Keeping them under one prefix lets a search by prefix find every
        /// string of that screen.
        /// </summary>
        internal const string FrmInventoryLedger_Account_EmptyDetail = nameof(FrmInventoryLedger_Account_EmptyDetail);
        internal const string FrmInventoryLedger_Account_EmptyHint = nameof(FrmInventoryLedger_Account_EmptyHint);
        internal const string FrmInventoryLedger_Account_Label = nameof(FrmInventoryLedger_Account_Label);
        internal const string FrmInventoryLedger_Account_NotLoadedHint = nameof(FrmInventoryLedger_Account_NotLoadedHint);
        internal const string FrmInventoryLedger_Account_Placeholder = nameof(FrmInventoryLedger_Account_Placeholder);
        internal const string FrmInventoryLedger_Account_Recover = nameof(FrmInventoryLedger_Account_Recover);
        internal const string FrmInventoryLedger_Chip_CostHidden = nameof(FrmInventoryLedger_Chip_CostHidden);
        internal const string FrmInventoryLedger_Chip_Sort = nameof(FrmInventoryLedger_Chip_Sort);
        internal const string FrmInventoryLedger_Column_Balance = nameof(FrmInventoryLedger_Column_Balance);
        internal const string FrmInventoryLedger_Column_Document = nameof(FrmInventoryLedger_Column_Document);
        internal const string FrmInventoryLedger_Column_InputValue = nameof(FrmInventoryLedger_Column_InputValue);
        internal const string FrmInventoryLedger_Column_OutputValue = nameof(FrmInventoryLedger_Column_OutputValue);
        internal const string FrmInventoryLedger_Column_Quantity = nameof(FrmInventoryLedger_Column_Quantity);
        internal const string FrmInventoryLedger_Empty_Hint = nameof(FrmInventoryLedger_Empty_Hint);
        internal const string FrmInventoryLedger_Empty_Title = nameof(FrmInventoryLedger_Empty_Title);
        /// <summary>
        /// An error key is only a string here, and nothing in this class formats or shows a
        /// message.
        /// </summary>
        internal const string FrmInventoryLedger_Error_Load = nameof(FrmInventoryLedger_Error_Load);
        internal const string FrmInventoryLedger_Movements_Label = nameof(FrmInventoryLedger_Movements_Label);
        internal const string FrmInventoryLedger_Output_Title = nameof(FrmInventoryLedger_Output_Title);
        internal const string FrmInventoryLedger_Title = nameof(FrmInventoryLedger_Title);
        internal const string FrmInventoryLedger_Title_Prefix = nameof(FrmInventoryLedger_Title_Prefix);
        internal const string FrmKpiDashboard_Title = nameof(FrmKpiDashboard_Title);
        internal const string ReportLookup_Error_Load = nameof(ReportLookup_Error_Load);
        internal const string ReportLookup_Error_NotLoaded = nameof(ReportLookup_Error_NotLoaded);
        /// <summary>
        /// StatementGrid takes header text only through CodeHeader, CaptionHeader, NoteHeader and
        /// each ReportColumnDefinition.Caption. These names reach its headers only where a caller
        /// assigns them to those.
        /// </summary>
        internal const string StatementGrid_Column_Balance = nameof(StatementGrid_Column_Balance);
        internal const string StatementGrid_Column_Date = nameof(StatementGrid_Column_Date);
        internal const string StatementGrid_Column_DocNo = nameof(StatementGrid_Column_DocNo);
        internal const string StatementGrid_Column_DocType = nameof(StatementGrid_Column_DocType);
        internal const string StatementGrid_Column_Input = nameof(StatementGrid_Column_Input);
        internal const string StatementGrid_Column_Output = nameof(StatementGrid_Column_Output);
        internal const string StatementGrid_Column_Quantity = nameof(StatementGrid_Column_Quantity);
        internal const string StatementGrid_Column_Title = nameof(StatementGrid_Column_Title);
    }
}
