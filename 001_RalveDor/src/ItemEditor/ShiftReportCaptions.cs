/*
 * Holds the caption and text keys that the shift report and its commands refer to. Each constant's
 * value is its own name, so a key shows its name wherever a caption is displayed, and no two keys
 * share a value. MelroliaLocalization groups its keys under the nested classes Common, Inventory
 * and Posting.
 */
namespace ItemEditor
{
    // Captions the shift report names; each returns its own name, nothing invented.
    internal static class ApplicationCaptions
    {
        /// <summary>
        /// As const strings, these values are fixed when the code is compiled. Code that compares
        /// captions with these keys compares them with the names themselves.
        /// </summary>
        public const string CashBoxTitle = "CashBoxTitle";
        public const string OpenShift = "OpenShift";
        public const string OpenShiftCommandTooltip = "OpenShiftCommandTooltip";
        public const string OpenedBy = "OpenedBy";
        public const string ShiftCenterSubtitle = "ShiftCenterSubtitle";
        public const string ShiftCenterTitle = "ShiftCenterTitle";
        public const string ShiftColumnActualTotal = "ShiftColumnActualTotal";
        public const string ShiftColumnCloseNote = "ShiftColumnCloseNote";
        public const string ShiftColumnClosedAt = "ShiftColumnClosedAt";
        public const string ShiftColumnDifference = "ShiftColumnDifference";
        public const string ShiftColumnInvoiceCount = "ShiftColumnInvoiceCount";
        public const string ShiftColumnOpenNote = "ShiftColumnOpenNote";
        public const string ShiftColumnOpenedAt = "ShiftColumnOpenedAt";
        public const string ShiftColumnOpeningAmount = "ShiftColumnOpeningAmount";
        public const string ShiftColumnRow = "ShiftColumnRow";
        public const string ShiftColumnSystemTotal = "ShiftColumnSystemTotal";
        public const string ShiftColumnTenant = "ShiftColumnTenant";
        public const string ShiftEmptyHint = "ShiftEmptyHint";
        public const string ShiftEmptyTitle = "ShiftEmptyTitle";
        public const string ShiftLoadingHint = "ShiftLoadingHint";
        public const string ShiftLoadingTitle = "ShiftLoadingTitle";
        public const string ShiftOfWhich = "ShiftOfWhich";
        public const string ShiftSearchHint = "ShiftSearchHint";
        public const string ShiftSelectedCountPrefix = "ShiftSelectedCountPrefix";
        public const string ShiftStatusClosed = "ShiftStatusClosed";
        public const string ShiftStatusOpen = "ShiftStatusOpen";
        public const string ShiftSummaryEmpty = "ShiftSummaryEmpty";
        public const string ShiftSummaryTitle = "ShiftSummaryTitle";
    }

    /// <summary>
    /// Callers reach these keys through the nested class names, for example
    /// MelroliaLocalization.Common.Cancel, which holds "Cancel".
    /// </summary>
    internal static class MelroliaLocalization
    {
        internal static class Common
        {
            public const string Cancel = "Cancel";
            public const string CloseCommandTooltip = "CloseCommandTooltip";
            public const string MenuPrint = "MenuPrint";
            public const string Open = "Open";
            public const string OpenSelectedCommandTooltip = "OpenSelectedCommandTooltip";
            public const string PrintDocumentCommandTooltip = "PrintDocumentCommandTooltip";
            public const string PrintPreview = "PrintPreview";
            public const string PrintPreviewCommandTooltip = "PrintPreviewCommandTooltip";
            public const string Reset = "Reset";
            public const string ResetCommandTooltip = "ResetCommandTooltip";
            public const string Search = "Search";
            public const string SearchCommandTooltip = "SearchCommandTooltip";
            public const string ShowReport = "ShowReport";
            public const string Status = "Status";
        }
        /// <summary>
        /// Holds a single key, AllStatuses, whose value is its own name.
        /// </summary>
        internal static class Inventory
        {
            public const string AllStatuses = "AllStatuses";
        }
        /// <summary>
        /// Holds a single key, FieldName, whose value is its own name.
        /// </summary>
        internal static class Posting
        {
            public const string FieldName = "FieldName";
        }
    }
}
