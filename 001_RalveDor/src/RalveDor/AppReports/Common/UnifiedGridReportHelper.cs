/*
 * Static helpers that turn a DevExpress grid into a print preview, a PDF file or a CSV/Excel file.
 * Each public entry point first requires the grid's MainView to be a GridView. It then fills a
 * ReportContext with right-to-left column order, company identity and logo, and a default footer
 * when none is given. A new StandardGridPrintExportService is created per call to do the work. The
 * dialog-driven export also checks permission and row count, asks the user for a format, and sends
 * non-PDF choices to a private save-file routine. No state is kept between calls.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RalveDor.AppReports.Common
{
    public static class UnifiedGridReportHelper
    {
        public static void PrintFromGrid(
            IWin32Window owner,
            GridControl grid,
            string code,
            string title,
            string subTitle,
            DateTime? dateFrom,
            DateTime? dateTo,
            bool preferLandscape = false,
            string footerNote = null,
            string baseCurrencyName = null,
            string documentCurrencyName = null,
            decimal? exchangeRate = null)
        {
            // A null grid or a main view that is not a GridView ends the call silently, with no
            // message shown.
            var view = grid?.MainView as GridView;
            if (view == null)
                return;

            var svc = new StandardGridPrintExportService();
            // footerNote is replaced only when null, because ?? ignores an empty string, so
            // passing "" prints an empty footer instead of the default note.
            svc.ShowPrintPreviewFromGrid(
                owner,
                new StandardGridPrintExportService.ReportContext
                {
                    Code = code,
                    Title = title,
                    SubTitle = subTitle,
                    DateFrom = dateFrom,
                    DateTo = dateTo,
                    PreferLandscape = preferLandscape,
                    ForceRightToLeftColumnOrder = true,
                    FooterNote = footerNote ?? "تم إعداد هذا المستند بواسطة نظام دقيق.",
                    BaseCurrencyName = baseCurrencyName,
                    DocumentCurrencyName = documentCurrencyName,
                    ExchangeRate = exchangeRate,
                    ShowCompanyIdentity = true,
                    ShowCompanyLogo = true
                },
                view);
        }

        /// <summary>تصدير الشبكة مع نافذة خيارات موحّدة.</summary>
        public static bool ExportPdfFromGrid(
            IWin32Window owner,
            GridControl grid,
            string code,
            string title,
            string subTitle,
            DateTime? dateFrom,
            DateTime? dateTo,
            bool preferLandscape = false,
            string footerNote = null,
            string baseCurrencyName = null,
            string documentCurrencyName = null,
            decimal? exchangeRate = null,
            string permissionKey = null)
        {
            var view = grid?.MainView as GridView;
            if (view == null)
                return false;
            // The permission check comes before the row-count check, so a refused export returns
            // false before any no-data warning.
            if (!DaqiqPrintCenterService.EnsureCanExport(owner, permissionKey))
                return false;
            // DataRowCount counts the data rows in the view, so zero rows warns and stops before
            // the format dialog opens.
            if (view.DataRowCount == 0)
            {
                MessageBox.Show(owner, AppMessages.NoDataToExport, AppMessages.AppCaption,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The dialog offers the grid formats with PDF preselected and uses the Analytical
            // template.
            var choice = DaqiqPrintChoiceDialog.AskExport(
                owner,
                DaqiqPrintTemplate.Analytical,
                code,
                title,
                new DaqiqExportOptions
                {
                    Formats = DaqiqExportFormats.Grid,
                    DefaultFormat = DaqiqExportFormat.Pdf
                });

            if (choice.IsCancelled)
                return false;

            // The csv flag is true only for Csv, so every other non-PDF format is written as
            // .xlsx.
            if (choice.Format != DaqiqExportFormat.Pdf)
                return ExportUserSelectedFile(owner, grid, code, title, choice.Format == DaqiqExportFormat.Csv);

            var svcPdf = new StandardGridPrintExportService();
            // The template picked in the dialog is converted to the service's template type and
            // forced on the PDF, and no fields are hidden explicitly.
            return svcPdf.ExportToPdfWithDialogFromGrid(
                owner,
                new StandardGridPrintExportService.ReportContext
                {
                    Code = code,
                    Title = title,
                    SubTitle = subTitle,
                    DateFrom = dateFrom,
                    DateTo = dateTo,
                    PreferLandscape = preferLandscape,
                    ForceRightToLeftColumnOrder = true,
                    FooterNote = footerNote ?? "تم إعداد هذا المستند بواسطة نظام دقيق.",
                    BaseCurrencyName = baseCurrencyName,
                    DocumentCurrencyName = documentCurrencyName,
                    ExchangeRate = exchangeRate,
                    ShowCompanyIdentity = true,
                    ShowCompanyLogo = true
                },
                view,
                explicitHiddenFields: null,
                forcedTemplate: choice.TemplateAs<StandardGridPrintExportService.ReportTemplate>());
        }

        /// <summary>
        /// Returns true only after the file is written and the success message is shown. A
        /// cancelled dialog, a locked target or any other failure returns false.
        /// </summary>
        private static bool ExportUserSelectedFile(IWin32Window owner, GridControl grid, string code, string title, bool csv)
        {
            var ext = csv ? ".csv" : ".xlsx";
            // The base name is the sanitized title, else the trimmed code, else "export". For
            // example, a blank title with code " INV01 " gives "INV01_" followed by the timestamp.
            var baseName = !string.IsNullOrWhiteSpace(title)
                ? DaqiqReportDisplayNames.Sanitize(title)
                : string.IsNullOrWhiteSpace(code) ? "export" : code.Trim();

            // The timestamp uses the invariant culture, so its digits and order do not depend on
            // the UI culture. DefaultExt drops the leading dot from ext.
            using (var sfd = new SaveFileDialog
            {
                Title = AppMessages.ExportSaveTitle,
                Filter = csv ? "CSV (Excel)|*.csv" : "Excel|*.xlsx",
                DefaultExt = ext.Substring(1),
                AddExtension = true,
                FileName = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture)
            })
            {
                if (sfd.ShowDialog(owner) != DialogResult.OK)
                    return false;

                // ChangeExtension forces the extension that matches the chosen format, so
                // "report.txt" typed for Excel becomes "report.xlsx".
                var target = Path.ChangeExtension(sfd.FileName, ext);
                try
                {
                    // Only an IOException that IsFileLocked accepts gets the locked-file hint.
                    // Every other exception falls to the general handler below.
                    DaqiqPrintCenterService.ExportGridControl(grid, target);
                }
                catch (IOException ioEx) when (IsFileLocked(ioEx))
                {
                    DaqiqDialogs.Warn(owner, AppMessages.ExportSaveTitle,
                        AppMessages.ExportFileLockedHint(Path.GetFileName(target)));
                    return false;
                }
                catch (Exception ex)
                {
                    // The failure is logged under the Printing category with Error severity before
                    // the user sees the generic failure message.
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.Printing,
                        "فشل تصدير ملف CSV/Excel",
                        null,
                        AppMessages.ActionExport,
                        AppMessages.ExportFailed,
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                    MessageBox.Show(owner, AppMessages.ExportFailed, AppMessages.ExportSaveTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            // This line is reached only after the using block has disposed the dialog and the
            // write has succeeded.
            MessageBox.Show(owner, AppMessages.ExportSuccess, AppMessages.ExportSuccessTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        private static bool IsFileLocked(IOException ex)
        {
            // Only the low 16 bits of the HRESULT are compared. For example, 0x80070020 masks to
            // 0x20, which is 32 and counts as locked.
            var code = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>PDF إلى مسار محدد بدون نافذة.</summary>
        public static bool ExportPdfToFileFromGrid(
            IWin32Window owner,
            GridControl grid,
            string filePath,
            string code,
            string title,
            string subTitle,
            DateTime? dateFrom,
            DateTime? dateTo,
            bool preferLandscape = false,
            string footerNote = null,
            string baseCurrencyName = null,
            string documentCurrencyName = null,
            decimal? exchangeRate = null,
            IEnumerable<string> explicitHiddenFields = null,
            StandardGridPrintExportService.ReportTemplate? forcedTemplate = null)
        {
            // The view is used only for this check. The service below receives the GridControl
            // itself, not the view.
            var view = grid?.MainView as GridView;
            if (view == null)
                return false;

            var svc = new StandardGridPrintExportService();
            // Unlike the dialog export, this path runs no permission check and no empty-data
            // check. It passes the caller's hidden fields and template straight through to the
            // service.
            return svc.ExportToPdfFromGrid(
                owner,
                filePath,
                new StandardGridPrintExportService.ReportContext
                {
                    Code = code,
                    Title = title,
                    SubTitle = subTitle,
                    DateFrom = dateFrom,
                    DateTo = dateTo,
                    PreferLandscape = preferLandscape,
                    ForceRightToLeftColumnOrder = true,
                    FooterNote = footerNote ?? "تم إعداد هذا المستند بواسطة نظام دقيق.",
                    BaseCurrencyName = baseCurrencyName,
                    DocumentCurrencyName = documentCurrencyName,
                    ExchangeRate = exchangeRate,
                    ShowCompanyIdentity = true,
                    ShowCompanyLogo = true
                },
                grid,
                explicitHiddenFields,
                forcedTemplate);
        }
    }
}
