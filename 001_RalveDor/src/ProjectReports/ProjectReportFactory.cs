/*
 * Helpers for the printed project reports. They map the print template, build a DevExpress report
 * through ProjectReportsPrintExportService after checking there is data, and create print column
 * definitions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;

namespace ProjectReports
{
    /// <summary>
    /// أدوات بناء تقارير المشاريع المطبوعة: اختيار القالب، وإنشاء التقرير، وتعريف الأعمدة.
    /// </summary>
    internal static class ProjectReportFactory
    {
        internal static ProjectReportsPrintExportService.ProjectReportTemplate ToReportTemplate(DaqiqPrintTemplate template)
        {
            // Only Official maps to the official layout. Every other template value maps to
            // Analytical.
            return template == DaqiqPrintTemplate.Official ? ProjectReportsPrintExportService.ProjectReportTemplate.Official : ProjectReportsPrintExportService.ProjectReportTemplate.Analytical;
        }

        internal static XtraReport CreateReport(DataTable table, string title, string subtitle, DateTime fromDate, DateTime toDate, IEnumerable<ProjectReportsPrintExportService.PrintColumn> columns, ReportPrintSettings appearance, string emptyMessage)
        {
            // A null or empty table throws instead of producing a blank report. If emptyMessage is
            // null, a default message is used.
            if (table == null || table.Rows.Count == 0)
            {
                throw new InvalidOperationException(emptyMessage ?? "لا توجد بيانات مطبوعة.");
            }

            // appearance is dereferenced here, so it must not be null.
            return new ProjectReportsPrintExportService().CreateReport(table, title, subtitle, fromDate, toDate, columns, ToReportTemplate(appearance.Template));
        }

        internal static ProjectReportsPrintExportService.PrintColumn CreateColumn(string fieldName, string caption, float weight, bool numeric = false)
        {
            // The column is numeric only when numeric is passed as true.
            return new ProjectReportsPrintExportService.PrintColumn() { FieldName = fieldName, Caption = caption, Weight = weight, Numeric = numeric };
        }
    }
}
