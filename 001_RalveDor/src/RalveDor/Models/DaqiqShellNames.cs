namespace RalveDor.Models
{
    /// <summary>Hidden strings of the shell named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class DaqiqShellConstants
    {
        public const string CaptionNoPermission = nameof(CaptionNoPermission);
        public const string MsgActionNotAllowed = nameof(MsgActionNotAllowed);
        public const string MsgNoPermission = nameof(MsgNoPermission);
        public const string ShortcutGuideArabic = nameof(ShortcutGuideArabic);
    }

    /// <summary>Permission form keys named by the callers: each member returns its own name.</summary>
    public static class DaqiqPermissionForms
    {
        public const string frmAccounts = nameof(frmAccounts);
    }

    /// <summary>Screen names used as permission keys by the report hosts: each member returns its own name.</summary>
    public static class ScreenNames
    {
        public const string FrmInventoryLedger = nameof(FrmInventoryLedger);
        public const string FrmKpiDashboard = nameof(FrmKpiDashboard);
    }
}

namespace RalveDor.Models
{
    /// <summary>Hidden texts named by the party accounts review: each returns its own name.</summary>
    public static class DaqiqProductDisplay
    {
        public const string ResourcePermissionViewMessage = nameof(ResourcePermissionViewMessage);
        public const string ResourcePermissionViewTitle = nameof(ResourcePermissionViewTitle);
    }

    /// <summary>Navigation item names named by the report catalog: each returns its own name.</summary>
    public static class DaqiqNavItemNames
    {
        public const string PlusReports = nameof(PlusReports);
        public const string ReportCenter = nameof(ReportCenter);
    }
}
