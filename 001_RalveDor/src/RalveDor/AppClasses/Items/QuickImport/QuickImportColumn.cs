/*
 * One extra import-grid column: header, an alternative accepted header, bound field and help text.
 */
namespace RalveDor.AppClasses.Items.QuickImport
{
    public sealed class QuickImportColumn
    {
        public string Header { get; set; }
        public string LegacyHeader { get; set; }
        public string Field { get; set; }
        public string HelpText { get; set; }
    }
}
