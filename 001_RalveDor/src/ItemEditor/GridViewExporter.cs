/*
 * Extension methods for a grid view that ask the user for a target file in a save dialog
 * restricted to the Excel filter, export the grid there through MelroliaPrintCenterService, and
 * then show a completion message. The two overloads differ only in whether the dialog and message
 * box are parented to an owner window. Cancelling the dialog skips both the export and the
 * message.
 */
using System.Windows.Forms;
using RalveDor.Models;
using Localization2;
using DevExpress.XtraGrid.Views.Grid;

namespace ItemEditor
{
    internal static class GridViewExporter
    {
        public static void ExportToFile(this GridView gridView, string fileName)
        {
            // The using block disposes the dialog once the export finishes; fileName only
            // pre-fills the suggested name.
            using (SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = UiStrings.ExcelFileFilter(),
                FileName = fileName
            })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // The export goes to dialog.FileName, the path the user confirmed, which may
                    // differ from the fileName argument.
                    MelroliaPrintCenterService.ExportGridView(gridView, dialog.FileName);
                    RalveDor.MessageBox.Show(UiStrings.ExportCompletedMessage(), UiStrings.ExportTitle());
                }
            }
        }

        public static void ExportToFile(this GridView gridView, IWin32Window owner, string fileName)
        {
            using (SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = UiStrings.ExcelFileFilter(),
                FileName = fileName
            })
            {
                // Passing owner keeps the dialog modal over that window.
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    MelroliaPrintCenterService.ExportGridView(gridView, dialog.FileName);
                    RalveDor.MessageBox.Show(owner, UiStrings.ExportCompletedMessage(), UiStrings.ExportTitle());
                }
            }
        }
    }
}
