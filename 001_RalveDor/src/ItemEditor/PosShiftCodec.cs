namespace ItemEditor
{
    /// <summary>
    /// Text keys its callers name and the first commit does not hold: each member returns its own
    /// name, so keys stay distinct and no wording is invented.
    /// </summary>
    internal static class PosShiftCodec
    {
        public static string ActualTotal => "ActualTotal";
        public static string CashBoxName => "CashBoxName";
        public static string CloseNote => "CloseNote";
        public static string Closed => "Closed";
        public static string ClosedAt => "ClosedAt";
        public static string DatePreset => "DatePreset";
        public static string Difference => "Difference";
        public static string Id => "Id";
        public static string InvoiceCount => "InvoiceCount";
        public static string Open => "Open";
        public static string OpenNote => "OpenNote";
        public static string OpenedAt => "OpenedAt";
        public static string OpeningAmount => "OpeningAmount";
        public static string Status => "Status";
        public static string StatusDisplayColumn => "StatusDisplayColumn";
        public static string SystemTotal => "SystemTotal";
        public static string TenantSubdomain => "TenantSubdomain";
        public static string User => "User";
        public static string ViewDateTimePattern => "ViewDateTimePattern";
    }
}
