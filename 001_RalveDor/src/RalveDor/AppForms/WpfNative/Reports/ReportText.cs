namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Hidden strings of the report screens named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class ReportText
    {
        public const string Cost = nameof(Cost);
        public const string Digits = nameof(Digits);
        public const string Discount = nameof(Discount);
        public const string ExportDeniedMessage = nameof(ExportDeniedMessage);
        public const string ExportFailedMessage = nameof(ExportFailedMessage);
        public const string InitialTrue = nameof(InitialTrue);
        public const string InitialTrue2 = nameof(InitialTrue2);
        public const string InvoiceValueSummary = nameof(InvoiceValueSummary);
        public const string IsGift = nameof(IsGift);
        public const string ItemCode = nameof(ItemCode);
        public const string Quantity = nameof(Quantity);
        public const string QuantityFormat = nameof(QuantityFormat);
        public const string ReportUnitPrice = nameof(ReportUnitPrice);
        public const string RowNumber = nameof(RowNumber);
        public const string TotalPayment = nameof(TotalPayment);
        public const string TotalProfit = nameof(TotalProfit);
        public const string UnitRowNumber = nameof(UnitRowNumber);
        public const string Yes = nameof(Yes);
    }

    /// <summary>Column names of the report tables named by the callers: each member returns its own name.</summary>
    public static class ReportSchema
    {
        public const string Cost = nameof(Cost);
        public const string Discount = nameof(Discount);
        public const string IsGift = nameof(IsGift);
        public const string ItemCode = nameof(ItemCode);
        public const string ItemName = nameof(ItemName);
        public const string PrintRow = nameof(PrintRow);
        public const string Quantity = nameof(Quantity);
        public const string Total = nameof(Total);
        public const string TotalCost = nameof(TotalCost);
        public const string TotalProfit = nameof(TotalProfit);
        public const string UnitPrice = nameof(UnitPrice);
    }

    /// <summary>Permission keys of the report screens named by the callers: each member returns its own name.</summary>
    public static class ReportPermissionCatalog
    {
        public const string ItemsProfit = nameof(ItemsProfit);
    }

    /// <summary>Permission keys of the report hosts named by the callers: each member returns its own name.</summary>
    public static class ReportPermissionKeys
    {
        public const string LegacyInvoicesRegister = nameof(LegacyInvoicesRegister);
    }

    /// <summary>Keys of the report catalogue named by the callers: each member returns its own name.</summary>
    public static class ReportCatalogKeys
    {
        public const string InvoicesRegister = nameof(InvoicesRegister);
    }

    /// <summary>Report titles and permission keys named by the callers: each member returns its own name.</summary>
    public static class ReportCatalog
    {
        public const string DepreciationForecastLegacyReportTitle = nameof(DepreciationForecastLegacyReportTitle);
        public const string DepreciationForecastReportPermissionKey = nameof(DepreciationForecastReportPermissionKey);
        public const string ReconciliationReportPermissionKey = nameof(ReconciliationReportPermissionKey);
        public const string ReconciliationReportTitle = nameof(ReconciliationReportTitle);
        public const string ViewHistory = nameof(ViewHistory);

        /// <summary>The catalogue entry of a report key; its display name is the key itself.</summary>
        public static ReportCatalogEntry GetDefinition(string key)
        {
            return new ReportCatalogEntry { DisplayName = key };
        }
    }

    public sealed class ReportCatalogEntry
    {
        public string DisplayName { get; set; }
    }

    /// <summary>Keys of the report tables' extended properties named by the callers: each member returns its own name.</summary>
    public static class ReportDataProperties
    {
        public const string ValidationCodes = nameof(ValidationCodes);
        public const string ValidationMessages = nameof(ValidationMessages);
        public const string ValidationSourceCaption = nameof(ValidationSourceCaption);
        public const string ValidationStatus = nameof(ValidationStatus);
    }

    /// <summary>Column names of the account lookup table named by the inventory ledger: each member returns its own name.</summary>
    public static class AccountFields
    {
        public const string Aid = nameof(Aid);
        public const string ClosingIKey = nameof(ClosingIKey);
        public const string Name = nameof(Name);
    }

    /// <summary>Log identifiers and labels named by the inventory ledger: each member returns its own name.</summary>
    public static class LegacyIdentifiers
    {
        public const string ErrorReportClass_LoadAccountLookup = nameof(ErrorReportClass_LoadAccountLookup);
        public const string ErrorScreen_WpfNativeLookup = nameof(ErrorScreen_WpfNativeLookup);
        public const string ErrorUiGuard_UiAction = nameof(ErrorUiGuard_UiAction);
        public const string ReportLabel_RecordId = nameof(ReportLabel_RecordId);
    }
}

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Permission keys of the schedule drills, whose values were not shipped: each names itself.</summary>
    public static class RptSchedulesPermissionKeys
    {
        public const string Report = nameof(Report);
    }

    /// <summary>Layout permission keys of the statement hosts: each names itself.</summary>
    public static class ReportLayoutOptions
    {
        public const string CashFlowLayoutPermission = nameof(CashFlowLayoutPermission);
    }

    /// <summary>Report ids named by the report hosts: each names itself.</summary>
    public static class MelroliaReportIds
    {
        public const string ReportCashVsCredit = nameof(ReportCashVsCredit);
    }

    /// <summary>Named by the tree-report drill for its permission key (nameof of BaseTreeCode).</summary>
    public static class ReportDefinition
    {
        public const string BaseTreeCode = nameof(BaseTreeCode);
    }

    /// <summary>Sector rule keys the report lookups ask the business type about: each names itself.</summary>
    public static class CostCenterSectorRules
    {
        public const string EnterpriseGroup = nameof(EnterpriseGroup);
    }
}
