namespace RalveDor.Classes.Printing
{
    /// <summary>
    /// The paper keys the document print dialog offers and stores: the same strings the print
    /// profiles compare (A5, A4 and the 80 mm roll).
    /// </summary>
    public static class DaqiqPrintSettings
    {
        public static string PaperA4 => Localization2.UiStrings.OQ();
        public static string PaperA5 => Localization2.UiStrings.Oq();
        public static string PaperPos => Localization2.UiStrings.BMr();
    }

    /// <summary>The template values a document print setting stores.</summary>
    public static class DaqiqInvoiceFormatSelection
    {
        public const string TemplateOfficial = "Official";
        public const string TemplateSimplified = "Simplified";
    }
}
