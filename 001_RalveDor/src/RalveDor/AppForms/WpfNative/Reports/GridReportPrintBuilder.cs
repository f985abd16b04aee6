/*
 * Turns a ReportOutputRequest into a DevExpress XtraReport for the Official and Analytical print
 * templates. Build copies the request's title, subtitle and date range, plus the landscape flag
 * from the settings, into a report context. It then assembles the print column list, flattens the
 * rows with ReportTableBuilder.ToDataTable, and passes all three to
 * StandardGridPrintExportService.CreateReport.
 */
using System.Linq;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;
using RalveDor.AppReports.Common;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class GridReportPrintBuilder : IReportPrintBuilder
    {
        /// <summary>
        /// A single service instance is created with the builder and reused by every Build call.
        /// </summary>
        private readonly StandardGridPrintExportService _service = new StandardGridPrintExportService();

        /// <summary>
        /// Build maps Official to the official layout and sends any other template, Analytical
        /// included, to the standard layout.
        /// </summary>
        public bool Supports(MelroliaPrintTemplate template) => template == MelroliaPrintTemplate.Official || template == MelroliaPrintTemplate.Analytical;

        public XtraReport Build(ReportOutputRequest request, ReportPrintSettings settings)
        {
            // Orientation comes from settings.Landscape, not from the request's PreferLandscape. A
            // null Query leaves both dates null.
            var ctx = new StandardGridPrintExportService.ReportContext
            {
                Code = request.ReportKey,
                Title = request.Title,
                SubTitle = request.SubTitle,
                DateFrom = request.Query?.DateFrom,
                DateTo = request.Query?.DateTo,
                PreferLandscape = settings.Landscape
            };

            // Fixed columns come first, in the order code, caption, note, followed by the
            // request's value columns. Width weights are relative, so the caption gets 2.6 shares
            // against 0.9 for code and 0.5 for note.
            var cols = new System.Collections.Generic.List<StandardGridPrintExportService.GridColumnDefinition>();
            if (request.ShowCodeColumn)
            {
                cols.Add(new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = Localization2.UiStrings.iVY(),
                    Caption = request.CodeCaption,
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 0.9f,
                    Alignment = HorzAlignment.Center
                });
            }

            // The caption column is always present. Its field name, like those of the code and
            // note columns, uses the same UiStrings accessor as the matching DataTable column in
            // ReportTableBuilder, so the two must change together.
            cols.Add(new StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = Localization2.UiStrings.iVy(),
                Caption = request.CaptionCaption,
                DataType = StandardGridPrintExportService.ColumnDataType.Text,
                WidthWeight = 2.6f,
                Alignment = HorzAlignment.Near
            });

            if (request.ShowNoteColumn)
            {
                cols.Add(new StandardGridPrintExportService.GridColumnDefinition
                {
                    FieldName = Localization2.UiStrings.gXy(),
                    Caption = request.NoteCaption,
                    DataType = StandardGridPrintExportService.ColumnDataType.Text,
                    WidthWeight = 0.5f,
                    Alignment = HorzAlignment.Center
                });
            }

            // A column reaches the report only if it is both Visible and Printable, even though
            // the data table still carries every request column.
            cols.AddRange(request.Columns.Where(f => f.Visible && f.Printable).Select(f => f.ToPrintColumn()));

            // Passing true indents each caption by its row level with non-breaking spaces.
            var dt = ReportTableBuilder.ToDataTable(request, true);
            return _service.CreateReport(ctx, dt, cols, settings.Template == MelroliaPrintTemplate.Official ? StandardGridPrintExportService.ReportTemplate.Official : StandardGridPrintExportService.ReportTemplate.Standard);
        }
    }
}
