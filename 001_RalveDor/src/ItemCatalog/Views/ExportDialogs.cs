/*
 * Shows the two dialogs that come before a table export: first a choice of file format and row
 * range, then a save dialog for the target path. AskExportChoice offers Excel and CSV with CSV
 * preselected, and GetExportRanges builds the range list it can be given. The chosen format is
 * then passed to ShowSaveFileDialog, which keeps Excel paths on the Excel extension both before
 * and after the user edits the name.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;

namespace ItemCatalog.Views
{
    // حوارات حفظ لائحة في ملف بنفس واجهة الخيارات
    // (خيارات التصدير → اسم الملف)
    internal static class ExportDialogs
    {
        /// <summary>
        /// Excel and CSV flags combined; every choice dialog opened through AskExportChoice offers
        /// exactly these two formats.
        /// </summary>
        internal const MelroliaExportFormats Formats = MelroliaExportFormats.Excel | MelroliaExportFormats.Csv;

        // owner من عنصر WPF المصدر أو النافذة النشطة
        internal static IWin32Window GetOwnerWindow(DependencyObject source) => ReportMessages.ResolveOwner(source);

        // نطاقات الملف العملي: كل النتائج (وفي لائحة محدّدة: المحدّد + المحدد منها)
        internal static MelroliaExportRange[] GetExportRanges(int checkedCount) =>
            checkedCount <= 0
                ? new[] { MelroliaExportRange.CurrentPage, MelroliaExportRange.AllMatches }
                : new[] { MelroliaExportRange.CurrentPage, MelroliaExportRange.AllMatches, MelroliaExportRange.Checked };

        // نوع الملف + النطاق المختار (بلا طباعة)
        internal static MelroliaPrintChoiceResult AskExportChoice(
            IWin32Window owner,
            string settingsName,
            string title,
            MelroliaExportRange[] ranges = null,
            MelroliaExportRange preferDefaultRange = MelroliaExportRange.None,
            MelroliaExportRange defaultRange = MelroliaExportRange.CurrentPage)
        {
            // A preferDefaultRange of None means no preference, so defaultRange (CurrentPage
            // unless given) is used and PreferDefaultRange is false; any other value becomes the
            // default and sets PreferDefaultRange, e.g. Checked gives DefaultRange Checked and
            // PreferDefaultRange true. A null ranges array is passed on unchanged.
            return MelroliaPrintChoiceDialog.AskExport(
                owner,
                MelroliaPrintTemplate.None,
                settingsName,
                title,
                new MelroliaExportOptions
                {
                    Formats = Formats,
                    DefaultFormat = MelroliaExportFormat.Csv,
                    TemplateForPdf = false,
                    Ranges = ranges,
                    DefaultRange = preferDefaultRange == MelroliaExportRange.None ? defaultRange : preferDefaultRange,
                    PreferDefaultRange = preferDefaultRange != MelroliaExportRange.None,
                });
        }

        // الملف: اسم اقتراح صحيح الامتداد؛ الـ Excel يُصحَّح تلقائيًا إلى xlsx
        internal static string ShowSaveFileDialog(
            IWin32Window owner,
            MelroliaExportFormat format,
            string filter,
            string suggestedFileName,
            string dialogTitle)
        {
            var excel = format == MelroliaExportFormat.Excel;
            using (var save = new SaveFileDialog())
            {
                // For Excel the caller's filter is ignored in favour of the localized Excel
                // filter; other formats use the caller's filter as given.
                save.Filter = excel ? Localization2.UiStrings.ExcelFilter() : filter;
                // The suggested name is switched to the Excel extension first, so a name built
                // with a CSV extension still starts out right in the dialog.
                save.FileName = excel
                    ? Path.ChangeExtension(suggestedFileName, Localization2.UiStrings.ExcelExtension())
                    : suggestedFileName;
                if (!string.IsNullOrEmpty(dialogTitle))
                {
                    save.Title = dialogTitle;
                }
                // Cancel or close returns null, so callers must treat null as an abandoned export.
                if (save.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }
                // The extension is applied again because the user may type a name with another
                // extension; Path.ChangeExtension replaces it rather than appending.
                return excel ? Path.ChangeExtension(save.FileName, Localization2.UiStrings.ExcelExtension()) : save.FileName;
            }
        }
    }
}
