/*
 * Describes one report column: its key, caption, kind, width, brief flag, and the format and data
 * type used when the column goes to paper through StandardGridPrintExportService. Every value is
 * fixed by the constructor except the cost and profit flags.
 */
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;

namespace ProjectReports
{
    internal sealed class ReportColumnDefinition2
    {
        public ReportColumnDefinition2(string key, string caption, ReportColumnKind kind, double width, bool brief, string paperFormat, StandardGridPrintExportService.ColumnDataType paperType)
        {
            Key = key;
            Caption = caption;
            Kind = kind;
            Width = width;
            Brief = brief;
            PaperFormat = paperFormat;
            PaperType = paperType;
        }

        public string Key { get; }

        public string Caption { get; }

        public ReportColumnKind Kind { get; }

        public double Width { get; }

        public bool Brief { get; }

        public string PaperFormat { get; }

        public StandardGridPrintExportService.ColumnDataType PaperType { get; }

        /// <summary>
        /// Unlike the constructor-set properties, this and NeedsProfit can be changed after
        /// construction and start false.
        /// </summary>
        public bool NeedsCost { get; set; }

        public bool NeedsProfit { get; set; }
    }
}
