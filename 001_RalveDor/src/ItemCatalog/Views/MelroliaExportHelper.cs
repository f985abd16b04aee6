using System.Windows.Forms;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views
{
    /// <summary>Asks the export choice (file type and range) for a paged list screen.</summary>
    internal static class MelroliaExportHelper
    {
        /// <summary>
        /// False when the dialog is cancelled. allResults is true when every matching row was
        /// chosen rather than the loaded page; the range list offers "all" only when the matches
        /// exceed one page.
        /// </summary>
        internal static bool TryResolveExport(MelroliaExportRange clicked, int totalCount, int pageSize, out bool allResults, IWin32Window owner, out MelroliaExportFormat format)
        {
            MelroliaExportRange[] ranges = totalCount > pageSize
                ? new[] { MelroliaExportRange.CurrentPage, MelroliaExportRange.AllMatches }
                : new[] { MelroliaExportRange.CurrentPage };
            MelroliaPrintChoiceResult choice = ExportDialogs.AskExportChoice(owner, Localization2.UiStrings.ExportButtonText(), Localization2.UiStrings.ExportButtonText(), ranges, clicked);
            allResults = choice.Range == MelroliaExportRange.AllMatches;
            format = choice.Format;
            return !choice.IsCancelled;
        }
    }
}
