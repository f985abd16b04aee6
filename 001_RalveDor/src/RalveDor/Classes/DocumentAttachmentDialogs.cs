/*
 * Shows the two modal dialogs of the attachment feature: a save dialog that picks where to write
 * an extra copy of an attachment, and a small form that asks how an attachment should be deleted.
 * The save path starts from a cleaned suggested file name, gets a filter built from that name's
 * extension, and is returned only after a write probe on the chosen folder succeeds. The delete
 * form reports the clicked button as a DocumentAttachmentDeleteMode. Both methods are static and
 * keep no state between calls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// يوحّد واجهات الحفظ والاختيار في نظام المرفقات:
    /// النسخة الإضافية وخيارات حذف المرفق.
    /// </summary>
    public static class DocumentAttachmentDialogs
    {
        /// <summary>
        /// يطلب من المستخدم موقع حفظ نسخة إضافية من المرفق ويتحقق من إمكانية الكتابة فيه.
        /// </summary>
        public static string AskForExtraCopyPath(IWin32Window owner, string originalFileName)
        {
            string suggestedName = GetSuggestedExtraCopyFileName(originalFileName);

            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = Localization2.UiStrings.CQO();
                dlg.FileName = suggestedName;
                dlg.Filter = BuildExtraCopyFilter(suggestedName);
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                dlg.CheckPathExists = true;
                dlg.RestoreDirectory = true;

                // A null return means the user cancelled or left the name blank, and callers must
                // treat it as no copy wanted rather than as an error.
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                if (string.IsNullOrWhiteSpace(dlg.FileName)) return null;

                string fullPath = Path.GetFullPath(dlg.FileName.Trim());
                string folder = Path.GetDirectoryName(fullPath);
                // Path.GetDirectoryName returns null for a root path, which leaves no folder to
                // probe or write into.
                if (string.IsNullOrWhiteSpace(folder))
                    throw new InvalidOperationException(Localization2.UiStrings.CQo());

                // The probe runs after the user confirms, so a folder that cannot be written
                // surfaces here as UnauthorizedAccessException instead of failing later during the
                // copy.
                ValidateFolderWritable(folder);
                return fullPath;
            }
        }

        private static string GetSuggestedExtraCopyFileName(string originalFileName)
        {
            string name = string.Empty;
            // Path.GetFileName can throw on characters it rejects; that case falls back to the
            // default name, as does a null or blank input.
            try { name = Path.GetFileName(originalFileName ?? string.Empty); } catch { name = string.Empty; }
            if (string.IsNullOrWhiteSpace(name)) name = Localization2.UiStrings.CQP();
            // For example, x*y.pdf becomes x_y.pdf, because the asterisk is an invalid file name
            // character.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        private static string BuildExtraCopyFilter(string fileName)
        {
            string ext = string.Empty;
            try { ext = Path.GetExtension(fileName); } catch { ext = string.Empty; }

            if (string.IsNullOrWhiteSpace(ext))
                return Localization2.UiStrings.CQp();

            // For scan.PDF, the extension .PDF becomes PDF before it is placed into the format
            // string.
            string extNoDot = ext.Trim().TrimStart('.');
            return string.Format(Localization2.UiStrings.CQQ(), extNoDot);
        }

        private static void ValidateFolderWritable(string folder)
        {
            try
            {
                // A missing folder is created as a side effect of the check, so it may exist
                // afterwards even if the probe write fails; the GUID in the probe name keeps it
                // from colliding with an existing file.
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                string testFile = Path.Combine(folder, Localization2.UiStrings.CQq() + Guid.NewGuid().ToString(Localization2.UiStrings.Pv()) + Localization2.UiStrings.Cpo());
                File.WriteAllText(testFile, Localization2.UiStrings.CpP());
                File.Delete(testFile);
            }
            catch (Exception ex)
            {
                throw new UnauthorizedAccessException(Localization2.UiStrings.CQR() + folder, ex);
            }
        }

        /// <summary>
        /// نافذة اختيار نوع حذف المرفق.
        /// </summary>
        public static DocumentAttachmentDeleteMode ShowDeleteChoice(IWin32Window owner)
        {
            using (var frm = new XtraForm())
            {
                frm.Text = Localization2.UiStrings.CQr();
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                frm.MinimizeBox = false;
                frm.MaximizeBox = false;
                frm.RightToLeft = RightToLeft.Yes;
                frm.RightToLeftLayout = true;
                frm.ClientSize = new Size(470, 170);

                var lbl = new LabelControl
                {
                    Dock = DockStyle.Top,
                    Height = 70
                };
                lbl.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 10f);
                lbl.Text = Localization2.UiStrings.CQS();

                var panel = new PanelControl { Dock = DockStyle.Bottom, Height = 65 };
                var btnRemoveOnly = new SimpleButton { Text = Localization2.UiStrings.CQs(), Width = 140, Left = 20, Top = 16 };
                var btnDeleteBoth = new SimpleButton { Text = Localization2.UiStrings.CQT(), Width = 140, Left = 170, Top = 16 };
                var btnCancel = new SimpleButton { Text = Localization2.UiStrings.aI(), Width = 90, Left = 325, Top = 16 };

                // The click handlers capture result, and closing the form with the title bar
                // button fires none of them, so the default Cancel is returned.
                var result = DocumentAttachmentDeleteMode.Cancel;
                btnRemoveOnly.Click += (_, __) => { result = DocumentAttachmentDeleteMode.RemoveLinkOnly; frm.DialogResult = DialogResult.OK; };
                btnDeleteBoth.Click += (_, __) => { result = DocumentAttachmentDeleteMode.DeleteLinkAndArchivedFile; frm.DialogResult = DialogResult.OK; };
                btnCancel.Click += (_, __) => { result = DocumentAttachmentDeleteMode.Cancel; frm.DialogResult = DialogResult.Cancel; };

                panel.Controls.Add(btnRemoveOnly);
                panel.Controls.Add(btnDeleteBoth);
                panel.Controls.Add(btnCancel);
                frm.Controls.Add(lbl);
                frm.Controls.Add(panel);

                // The ShowDialog return value is ignored because result already holds the choice;
                // assigning DialogResult in a click handler closes the modal form.
                frm.ShowDialog(owner);
                return result;
            }
        }
    }
}
