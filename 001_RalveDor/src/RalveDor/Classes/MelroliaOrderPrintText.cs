namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaOrderPrintText
    {
        public static string InvoiceNoteKindSeparator(params object[] args) => nameof(InvoiceNoteKindSeparator);
        public static string InvoiceReceiptTypeName(params object[] args) => nameof(InvoiceReceiptTypeName);
        public static string ReportPlanDiscount(params object[] args) => nameof(ReportPlanDiscount);
        public static string ReportPlanDiscountLabel(params object[] args) => nameof(ReportPlanDiscountLabel);
        public static string ReportPlanDiscountSuffix(params object[] args) => nameof(ReportPlanDiscountSuffix);
    }
}
