/*
 * Shows one document attachment in a WPF preview pane hosted in a WinForms form through an
 * ElementHost. The attachment can be supplied before the form loads or swapped later, and binding
 * waits until the pane exists and viewing is permitted. Binding fills the metadata, enables the
 * actions, and asks the attachment service for preview data, which chooses between an image, a PDF
 * notice or a generic notice. The pane's open, open-folder, save-as and close requests are routed
 * back to handlers here, which log failures and show a combined error dialog. Handlers are
 * detached and the host is disposed when the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Attachments
{
    /// <summary>
    /// WinForms host for the WPF document attachment viewer.
    /// </summary>
    public partial class FrmDocumentAttachmentViewer
        : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Used both for the permission lookup and as the screen name in every logged error.
        /// </summary>
        private const string ScreenKey = "FrmDocumentAttachmentViewer";

        private readonly DocumentAttachmentService _service =
            new DocumentAttachmentService();

        /// <summary>
        /// The attachment currently bound; every action handler returns early while it is null.
        /// </summary>
        private DocumentAttachment _attachment;
        /// <summary>
        /// File path reported by the last successful preview load; SaveAs uses its file name as the
        /// suggested name.
        /// </summary>
        private string _currentPath;
        private ElementHost _host;
        private global::AiTopicModels.ImagePreviewPane _surface;
        /// <summary>
        /// Set in OnLoad from the permission service and may be raised later in OnShown; binding is
        /// skipped while false.
        /// </summary>
        private bool _permitted;

        /// <summary>
        /// Source business document code shown next to the source type.
        /// </summary>
        public string SourceDocumentCode { get; set; }

        public FrmDocumentAttachmentViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The constructor runs before OnLoad, so the surface is still null here and LoadAttachment
        /// only stores the attachment; the actual binding happens in OnLoad.
        /// </summary>
        public FrmDocumentAttachmentViewer(DocumentAttachment attachment)
            : this()
        {
            LoadAttachment(attachment);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // If creating the surface fails, a close has already been queued, so nothing else is
            // done.
            if (!CreateSurface())
                return;

            _permitted = PermissionService.For(ScreenKey).CanView;

            if (!_permitted)
                return;

            BindCurrentAttachment();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Checked after the form is visible; on failure the close is posted with BeginInvoke
            // so it runs after OnShown returns.
            if (!PermissionUI.EnsureCanView(ScreenKey, this))
            {
                BeginInvoke(new Action(Close));
                return;
            }

            // Covers the case where the permission read in OnLoad was false but EnsureCanView now
            // passes, so the deferred bind runs once here.
            if (!_permitted && _surface != null)
            {
                _permitted = true;
                BindCurrentAttachment();
            }

            if (_host != null && !_host.IsDisposed)
                _host.Select();

            // Focus is queued rather than set directly, after the host has taken keyboard focus.
            _surface?.QueueFocusPrimaryAction();
        }

        public void LoadAttachment(DocumentAttachment attachment)
        {
            // A null argument is ignored and the previously loaded attachment stays bound.
            if (attachment == null)
                return;

            _attachment = attachment;
            // Cleared so that SaveAs falls back to the attachment's own names until the new
            // preview reports a path.
            _currentPath = null;
            Text = "عارض مستند مرفق";

            // Before the form has loaded, or without permission, the attachment is only stored and
            // gets bound later from OnLoad or OnShown.
            if (_surface != null && _permitted)
                BindCurrentAttachment();
        }

        private bool CreateSurface()
        {
            try
            {
                _surface = new global::AiTopicModels.ImagePreviewPane();
                _surface.OpenExternalRequested += OpenExternal;
                _surface.OpenFolderRequested += OpenFolder;
                _surface.SaveAsRequested += SaveAs;
                // The pane's close request calls the form's Close method directly.
                _surface.CloseRequested += Close;

                BackColor = Color.FromArgb(246, 248, 252);
                _host = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // DisposeSurface is registered only when creation succeeded, so its cleanup always
                // has a surface to detach.
                FormClosed += DisposeSurface;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui, "Attachment.ViewerSurfaceCreate",
                    ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                    severity: MelroliaErrorSeverity.Error);

                MelroliaDialogs.ErrorFromException(this,
                    RalveDor.Classes.VisualStyle.QuickErrorTitle,
                    "تعذر تجهيز عارض المرفقات.",
                    "فشل إنشاء مكوّن العرض.",
                    ex);
                // The close is deferred because this runs inside OnLoad; returning false tells
                // OnLoad to stop.
                BeginInvoke(new Action(Close));
                return false;
            }
        }

        private void DisposeSurface(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.OpenExternalRequested -= OpenExternal;
                _surface.OpenFolderRequested -= OpenFolder;
                _surface.SaveAsRequested -= SaveAs;
                _surface.CloseRequested -= Close;
            }

            if (_host != null)
            {
                // The child is detached before disposing the host; the fields are then nulled so
                // the null checks elsewhere turn later calls into no-ops.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }

            _surface = null;
        }

        private void BindCurrentAttachment()
        {
            if (_surface == null) return;

            // With no attachment the actions are disabled and a neutral message is shown instead
            // of metadata.
            if (_attachment == null)
            {
                _surface.SetActionsEnabled(false);
                _surface.ShowState(null, global::AiTopicModels.StatusKind.Neutral,
                    "لم يتم تحديد مرفق.", null);
                return;
            }

            DocumentAttachment attachment = _attachment;
            _surface.SetMetadata(
                global::AiTopicModels.UiKit.GetAttachmentName(attachment),
                global::AiTopicModels.UiKit.GetFileTypeLabel(
                    attachment.FileExt, attachment.MimeType),
                global::AiTopicModels.UiKit.FormatByteSize(
                    attachment.FileSizeBytes),
                MelroliaFormats.FormatDateTime(attachment.CreatedAt),
                ResolveCreatedBy(attachment),
                BuildSourceDisplay(attachment));
            // Actions are enabled before the preview loads, so a failed preview still leaves open
            // externally and save-as available.
            _surface.SetActionsEnabled(true);
            LoadPreview(attachment);
        }


        private static string ResolveCreatedBy(DocumentAttachment attachment)
        {
            // A stored display name wins. Otherwise a positive CreatedBy gives a generic label,
            // while a null or zero value gives a dash.
            if (!string.IsNullOrWhiteSpace(attachment.CreatedByName))
                return attachment.CreatedByName.Trim();

            return attachment.CreatedBy.HasValue && attachment.CreatedBy.Value > 0
                ? "معرّف #"
                : "—";
        }
        /// <summary>
        /// Builds the source text from the document-type label and the optional SourceDocumentCode
        /// property.
        /// </summary>
        private string BuildSourceDisplay(DocumentAttachment attachment)
        {
            string type = global::AiTopicModels.UiKit.ResolveDocTypeLabel(
                attachment.SourceModule,
                attachment.SourceDocType);
            string code = (SourceDocumentCode ?? string.Empty).Trim();

            // With no source document (ID 0 or less) a fixed suffix is appended and the code is
            // ignored.
            if (attachment.SourceDocID <= 0)
                return type + " — بدون مستند مصدر";

            // An empty code or a lone dash yields only the type; otherwise, for example, " INV-12
            // " becomes "type — INV-12".
            if (code.Length == 0 || string.Equals(code, "—", StringComparison.Ordinal))
                return type;

            return type + " — " + code;
        }

        private void LoadPreview(DocumentAttachment attachment)
        {
            string displayName = global::AiTopicModels.UiKit.GetAttachmentName(attachment);

            try
            {
                DocumentAttachmentPreviewData preview = _service
                    .LoadAttachmentForPreview(attachment.AttachmentID);
                // A null preview leaves _currentPath null; ApplyPreview then shows the
                // unsupported-type notice.
                _currentPath = preview?.FilePath;
                ApplyPreview(preview, displayName);
            }
            catch (FileNotFoundException)
            {
                _currentPath = null;
                _surface?.ShowState(displayName,
                    global::AiTopicModels.StatusKind.Error,
                    "المرفق غير موجود في مسار التخزين.",
                    "تحقق من المسار أو من توفر الملف على القرص.");
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui, "Attachment.LoadPreview",
                    ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                    severity: MelroliaErrorSeverity.Error);
                _surface?.ShowState(displayName,
                    global::AiTopicModels.StatusKind.Error,
                    "تعذر فتح المرفق داخل الصفحة.",
                    "جرّب زر فتح خارجي إذا كانت الواجهة كاملة.");
            }
        }



        private void ApplyPreview(DocumentAttachmentPreviewData preview, string displayName)
        {
            if (_surface == null) return;

            if (preview == null)
            {
                _surface.ShowState(displayName,
                    global::AiTopicModels.StatusKind.Info,
                    "لا يمكن عرض هذا النوع داخل الصفحة.",
                    null);
                return;
            }

            // The title prefers the name carried in the preview data and falls back to the name
            // computed by the caller.
            string title = preview.Attachment?.DisplayName ?? displayName;
            if (preview.IsImage)
            {
                // Only image attachments get an actual inline preview; PDFs and every other type
                // get a status message that points to opening externally.
                _surface.ShowPreview(title,
                    global::AiTopicModels.UiKit.LoadFrozenImage(
                        preview.FilePath));
            }
            else if (preview.IsPdf)
            {
                _surface.ShowState(title,
                    global::AiTopicModels.StatusKind.Pdf,
                    "معاينة PDF الداخلية قيد التفعيل.",
                    "استخدم فتح خارجي؛ سيظهر عارض داخلي دقيق في المرحلة التالية.");
            }
            else
            {
                _surface.ShowState(title,
                    global::AiTopicModels.StatusKind.Info,
                    "المعاينة الداخلية غير متاحة.",
                    "استخدم فتح خارجي لعرض هذا المرفق.");
            }
        }

        private void OpenExternal()
        {
            try
            {
                if (_attachment == null) return;

                // The extension check probes the best available path, or else the first non-null
                // of FileName, OriginalFileName and FileExt.
                string probe;
                if (string.IsNullOrWhiteSpace(_attachment.BestAvailablePath))
                {
                    probe = _attachment.FileName
                        ?? _attachment.OriginalFileName
                        ?? _attachment.FileExt
                        ?? string.Empty;
                }
                else
                    probe = _attachment.BestAvailablePath;

                if (!string.IsNullOrWhiteSpace(probe) &&
                    !DocumentAttachmentFileHelper.IsAllowedExtension(probe))
                {
                    // A blocked extension is never opened. If the user confirms, the save-as flow
                    // runs instead, and either way the method returns here.
                    if (MelroliaDialogs.Confirm(this,
                        RalveDor.Classes.VisualStyle.AttentionTitle,
                        DocumentAttachmentFileHelper.BuildOpenBlockedMessage(probe),
                        RalveDor.Classes.VisualStyle.ActionYes,
                        RalveDor.Classes.VisualStyle.ActionNo, false, false))
                        SaveAs();
                    return;
                }

                _service.OpenAttachment(_attachment);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui, "Attachment.OpenExternal",
                    ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                    severity: MelroliaErrorSeverity.Error);
                ShowOperationError("تعذر فتح المرفق.",
                    "فشل فتح الملف بالبرنامج الافتراضي.", ex);
            }
        }

        private void OpenFolder()
        {
            try
            {
                if (_attachment == null) return;

                _service.OpenAttachmentFolder(_attachment);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui, "Attachment.OpenFolder",
                    ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                    severity: MelroliaErrorSeverity.Error);
                ShowOperationError("تعذر فتح مجلد المرفقات.",
                    "فشل فتح مجلد التخزين.", ex);
            }
        }

        private void SaveAs()
        {
            try
            {
                if (_attachment == null) return;

                using (var dialog = new SaveFileDialog())
                {
                    // Suggests the file name from the previewed path when one is known; otherwise
                    // it uses DisplayName, OriginalFileName, then FileName.
                    dialog.FileName = string.IsNullOrWhiteSpace(_currentPath)
                        ? _attachment.DisplayName ?? _attachment.OriginalFileName ?? _attachment.FileName
                        : Path.GetFileName(_currentPath);
                    dialog.Filter = "كل الملفات (*.*)|*.*";

                    // Cancelling the dialog returns silently, with no save and no message.
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;

                    _service.SaveAttachmentAs(_attachment, dialog.FileName);
                    // The success message is shown only after the service call returns without
                    // throwing.
                    MelroliaDialogs.Success(this, "تم حفظ الملف في الموقع المحدد.");
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex,
                    MelroliaErrorCategory.Ui, "Attachment.SaveAs",
                    ScreenKey, sourceService: CorePermissionCatalog.DocumentsModule,
                    severity: MelroliaErrorSeverity.Error);
                ShowOperationError("تعذر حفظ نسخة من المرفق.",
                    "فشل حفظ الملف بالاسم الجديد.", ex);
            }
        }

        /// <summary>
        /// Used by all three action handlers after they log their exception.
        /// </summary>
        private void ShowOperationError(string visibleMessage,
            string fallbackTechnicalMessage,
            Exception ex)
        {
            string friendly = MelroliaErrorHandling.ToUserFriendlyMessage(
                ex, visibleMessage, MelroliaErrorCategory.Ui);
            // When the friendly text equals the visible message it is shown once; otherwise it is
            // added on a second line.
            string body = string.Equals(friendly, visibleMessage, StringComparison.Ordinal)
                ? visibleMessage
                : visibleMessage + Environment.NewLine + friendly;

            // After the form is disposed the dialog is shown with no owner.
            MelroliaDialogs.ErrorFromException(IsDisposed ? null : this,
                RalveDor.Classes.VisualStyle.QuickErrorTitle,
                body,
                fallbackTechnicalMessage,
                ex);
        }
    }
}
