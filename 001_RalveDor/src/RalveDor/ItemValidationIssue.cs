/*
 * Describes one validation finding and formats it for display as a severity label, the section, an
 * optional row number and the message.
 */
namespace RalveDor
{
    public sealed class ItemValidationIssue
    {
        public ItemValidationSeverity Severity { get; set; }
        public string Section { get; set; }
        public int? RowIndex { get; set; }     // 0-based
        public string Message { get; set; }
        public override string ToString()
        {
            // RowIndex is stored 0-based but shown 1-based, so RowIndex = 0 prints as #1.
            return (Severity == ItemValidationSeverity.Error ? "\u062E\u0637\u0623" : "\u062A\u0646\u0628\u064A\u0647") + ": " + Section + (RowIndex.HasValue ? "#" + (RowIndex.Value + 1) : "") + " - " + Message;
        }
    }
}
