namespace Localization2
{
    // Captions of the store transfer entry header and toolbar (items part); hidden like the rest:
    // each returns its own name.
    public static partial class UiStrings
    {
        public static string SourceStoreCaption() => "SourceStoreCaption";
        public static string DestStoreCaption() => "DestStoreCaption";
        public static string TimeCaption() => "TimeCaption";
        public static string NotesCaption() => "NotesCaption";
        public static string NewButton() => "NewButton";
        public static string PostButton() => "PostButton";
        public static string PrintButton() => "PrintButton";
        public static string PrintSettingsButton() => "PrintSettingsButton";
        public static string PdfButton() => "PdfButton";
    }
}
