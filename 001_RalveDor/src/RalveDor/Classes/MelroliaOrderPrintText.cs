namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class MelroliaOrderPrintText
    {
        public static string InvoiceNoteKindSeparator() => nameof(InvoiceNoteKindSeparator);
        public static string InvoiceReceiptTypeName() => nameof(InvoiceReceiptTypeName);
        public static string ReportPlanDiscount() => nameof(ReportPlanDiscount);
        public static string ReportPlanDiscountLabel(string plan) => nameof(ReportPlanDiscountLabel);
        public static string ReportPlanDiscountSuffix() => nameof(ReportPlanDiscountSuffix);
    }
}
