/*
 * Shows and manages the file attachments of one document: a WinForms form hosts a WPF panel, turns
 * the panel's button events into service calls, and writes the results back into the panel. The
 * form keeps the document context, the last loaded attachment list and a busy counter. Adding,
 * scanning and loading run the service on a worker thread and then reload the list on the UI
 * thread, selecting the attachment just added. The panel only raises requests and displays what it
 * is given. A static helper decides whether the window can open at all, and then shows it modally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiTopicModels;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Attachments
{
    /// <summary>
    /// Holds one DocumentAttachmentContext at a time. SetContext may be called before the form
    /// loads, because OnLoad applies the document info and permissions again once the panel exists.
    /// </summary>
    public class FrmDocumentAttachments : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// One service instance per form. The add, scan and load paths call it from Task.Run, while
        /// preview, delete, open and save-as call it on the UI thread.
        /// </summary>
        private readonly DocumentAttachmentService _service = new DocumentAttachmentService();

        private DocumentAttachmentContext _context;
        /// <summary>
        /// Last list returned by LoadDataAsync, or an empty list after a failed load.
        /// OnSelectionChanged reads its count to choose the empty-preview prompt.
        /// </summary>
        private List<DocumentAttachment> _items = new List<DocumentAttachment>();
        /// <summary>
        /// Attachment ids whose preview failure has already been logged. LoadDataAsync clears it,
        /// so each attachment is logged at most once per load however often it is reselected.
        /// </summary>
        private readonly HashSet<int> _previewFailuresReported = new HashSet<int>();

        // ===== نسخة WPF =====
        private System.Windows.Forms.Integration.ElementHost _host;
        /// <summary>
        /// Null until InitializeSurface succeeds and again after the form closes. Every method that
        /// touches the panel checks for null first.
        /// </summary>
        private DocumentPanel _surface;
        /// <summary>
        /// Count of open busy sections. Above zero, EnsureCanAddPermission silently refuses new
        /// adds or scans, and the panel's busy state is only cleared when the count returns to
        /// zero.
        /// </summary>
        private int _busyDepth;
        private IContainer components;

        /// <summary>
        /// Raised after a scan or file add completes and after a successful delete, so an owner can
        /// refresh its own view. Add paths raise it before the list reload, so it fires even if
        /// that reload then fails.
        /// </summary>
        public event EventHandler AttachmentsChanged;

        public FrmDocumentAttachments()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing null throws ArgumentNullException from SetContext, so a window built this way
        /// always has a context.
        /// </summary>
        public FrmDocumentAttachments(DocumentAttachmentContext context) : this()
        {
            SetContext(context);
        }

        /// <summary>
        /// The panel is created here and not in the constructor, so the form's Text set by
        /// SetContext before load is kept, and the panel-related calls are repeated once the panel
        /// exists.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // When panel creation fails, InitializeSurface has already reported the error and
            // queued Close, so the document info and permission steps are skipped.
            if (!InitializeSurface())
                return;

            ApplyDocumentInfo();
            RefreshPermissions();
        }

        /// <summary>
        /// Async void because it overrides an event method. Awaits resume on the UI thread, so
        /// every later panel call stays on that thread.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Close is posted with BeginInvoke, so the form finishes showing before it closes
            // instead of closing inside its own Shown event.
            if (!PermissionUI.EnsureCanView(nameof(FrmDocumentAttachments), this))
            {
                BeginInvoke(new Action(Close));
                return;
            }
            // A null panel means initialization failed and a close is already queued, so no data
            // is loaded.
            if (_surface == null)
                return;

            if (_host != null && !_host.IsDisposed)
                _host.Select();
            RefreshArchiveStatusLabel();
            await LoadDataAsync().ConfigureAwait(true);
            // Focus is requested after loading, so the list already holds its rows and selection
            // when it receives focus.
            _surface?.DeferFocusGrid();
        }

        public void SetContext(DocumentAttachmentContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            ApplyDocumentInfo();
            RefreshPermissions();
        }

        /// <summary>
        /// With no context this returns before changing anything. Without a panel it still sets the
        /// window title, which is why the constructor overload can call it before OnLoad.
        /// </summary>
        private void ApplyDocumentInfo()
        {
            if (_context == null)
                return;

            Text = "المرفقات - " + (_context.DocumentTitle ?? string.Empty);
            // Each missing value is shown as a dash. Blank notes also count as missing, but an
            // empty title is not replaced.
            _surface?.SetDocumentInfo(
                _context.DocumentTitle ?? "—",
                _context.DocumentCode ?? "—",
                _context.DocumentDate.HasValue ? DaqiqFormats.FormatDateTime(_context.DocumentDate.Value) : "—",
                UiKit.ResolveDocTypeLabel(_context.SourceModule, _context.SourceDocType),
                string.IsNullOrWhiteSpace(_context.DocumentNotes) ? "—" : _context.DocumentNotes);
        }

        /// <summary>
        /// Wires all thirteen panel events to form handlers and docks the panel in an ElementHost.
        /// Returns false after logging, showing the error and posting Close if anything throws.
        /// </summary>
        private bool InitializeSurface()
        {
            try
            {
                _surface = new DocumentPanel();
                _surface.AddFileRequested += OnAddFileRequested;
                _surface.AddPdfRequested += OnAddPdfRequested;
                _surface.AddImageRequested += OnAddImageRequested;
                _surface.ScanRequested += OnScanRequested;
                _surface.ViewRequested += OnViewRequested;
                _surface.DeleteRequested += OnDeleteRequested;
                _surface.OpenRequested += OnOpenRequested;
                _surface.OpenFolderRequested += OnOpenFolderRequested;
                _surface.SaveAsRequested += OnSaveAsRequested;
                _surface.RefreshRequested += OnRefreshRequested;
                _surface.ArchiveRootRequested += OnArchiveRootRequested;
                // Close matches the panel's Action signature directly, so the panel's close
                // request closes this form without a wrapper.
                _surface.CloseRequested += Close;
                _surface.SelectionChanged += OnSelectionChanged;

                BackColor = Color.FromArgb(246, 248, 252);
                _host = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                Controls.Add(_host);
                // Registered only on success, so the unsubscribe-and-dispose step runs only when
                // the host and panel were actually built.
                FormClosed += OnFormClosedSurface;
                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(InitializeSurface),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر فتح نافذة المرفقات.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, "المرفقات",
                    "تعذّر فتح نافذة المرفقات.", "راجع سجل الأخطاء أو تواصل مع الدعم.", ex);
                BeginInvoke(new Action(Close));
                return false;
            }
        }

        /// <summary>
        /// Removes exactly the thirteen handlers added in InitializeSurface, then detaches and
        /// disposes the host. Clearing _surface makes any load still awaiting the service stop
        /// before it touches the panel.
        /// </summary>
        private void OnFormClosedSurface(object sender, FormClosedEventArgs e)
        {
            if (_surface != null)
            {
                _surface.AddFileRequested -= OnAddFileRequested;
                _surface.AddPdfRequested -= OnAddPdfRequested;
                _surface.AddImageRequested -= OnAddImageRequested;
                _surface.ScanRequested -= OnScanRequested;
                _surface.ViewRequested -= OnViewRequested;
                _surface.DeleteRequested -= OnDeleteRequested;
                _surface.OpenRequested -= OnOpenRequested;
                _surface.OpenFolderRequested -= OnOpenFolderRequested;
                _surface.SaveAsRequested -= OnSaveAsRequested;
                _surface.RefreshRequested -= OnRefreshRequested;
                _surface.ArchiveRootRequested -= OnArchiveRootRequested;
                _surface.CloseRequested -= Close;
                _surface.SelectionChanged -= OnSelectionChanged;
            }
            if (_host != null)
            {
                // The child is detached before the host is disposed, so the WPF panel is released
                // from the host first.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
            _surface = null;
        }

        /// <summary>
        /// These async void wrappers let the panel's Action events start the Task-returning
        /// methods. Add and scan failures are caught inside AddFileAttachmentAsync and ScanAsync.
        /// </summary>
        private async void OnAddFileRequested()
        {
            await PickFileAsync().ConfigureAwait(true);
        }

        private async void OnAddPdfRequested()
        {
            await PickPdfAsync().ConfigureAwait(true);
        }

        private async void OnAddImageRequested()
        {
            await PickImageAsync().ConfigureAwait(true);
        }

        private async void OnScanRequested()
        {
            await ScanAsync().ConfigureAwait(true);
        }

        private async void OnRefreshRequested()
        {
            await LoadDataAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// The three picker methods differ only in dialog title, filter and the source type passed
        /// on. Cancelling the dialog adds nothing, and the permission and busy check runs before
        /// any dialog opens.
        /// </summary>
        private async Task PickFileAsync()
        {
            if (!EnsureCanAddPermission())
                return;

            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "اختر ملف للمرفقات";
                openFileDialog.Filter = DocumentAttachmentFileHelper.OpenFileDialogFilter();
                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                    await AddFileAttachmentAsync(openFileDialog.FileName, DocumentAttachmentSourceType.File).ConfigureAwait(true);
            }
        }

        private async Task PickPdfAsync()
        {
            if (!EnsureCanAddPermission())
                return;

            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "اختر ملف PDF للمرفقات";
                openFileDialog.Filter = "ملفات PDF|*.pdf";
                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                    await AddFileAttachmentAsync(openFileDialog.FileName, DocumentAttachmentSourceType.Pdf).ConfigureAwait(true);
            }
        }

        private async Task PickImageAsync()
        {
            if (!EnsureCanAddPermission())
                return;

            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "اختر صورة مسحوبة";
                openFileDialog.Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif";
                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                    await AddFileAttachmentAsync(openFileDialog.FileName, DocumentAttachmentSourceType.Image).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Runs the scan in five steps: check permission, ask for scan options (cancel stops here),
        /// ensure an archive root only when the scan is stored in the system, scan on a worker
        /// thread, then reload with the new attachment selected.
        /// </summary>
        private async Task ScanAsync()
        {
            if (!EnsureCanAddPermission())
                return;

            var options = ResolveScanOptions();
            if (options == null)
                return;

            // Records whether this method still owes an EndDocumentBusy. The finally block then
            // balances the counter exactly once, whether the scan throws or completes and
            // LoadDataAsync takes over with its own busy section.
            bool busy = false;
            try
            {
                if (options.StoreInSystem)
                    DocumentAttachmentPathHelper.EnsureConfiguredAttachmentRoot(this);

                BeginDocumentBusy("جاري المسح...");
                busy = true;
                // The context is copied to a local so the worker-thread lambda uses the context
                // current at this moment, even if SetContext replaces the field while the scan
                // runs.
                var context = _context;
                DocumentAttachment added = await Task.Run(() => _service.AddAttachmentFromScanner(context, options)).ConfigureAwait(true);
                AttachmentsChangedNotify();
                // The busy section ends before the reload, because LoadDataAsync opens and closes
                // its own. The counter goes 1 to 0, then 1 to 0 again, instead of leaving this
                // section open.
                EndDocumentBusy();
                busy = false;

                // A null result gives id 0. LoadDataAsync then keeps the current selection, or the
                // first row if that selection is gone.
                await LoadDataAsync(added?.AttachmentID ?? 0).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(ScanAsync),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر سحب المستند.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("سحب مستند", "تعذّر سحب المستند.", "تأكد من توصيل الماسح الضوئي ثم أعد المحاولة.", ex);
            }
            finally
            {
                if (busy)
                    EndDocumentBusy();
            }
        }

        /// <summary>
        /// Returns null when the options dialog is not confirmed with OK, which ScanAsync treats as
        /// a cancel.
        /// </summary>
        private DocumentScanOptionsModel ResolveScanOptions()
        {
            using (var optionsForm = new FrmDocumentScanOptions())
                return optionsForm.ShowDialog(this) == DialogResult.OK ? optionsForm.Result : null;
        }

        /// <summary>
        /// Validates first. A validation message cancels with a warning and never opens a busy
        /// section. The archive root is ensured and the optional extra copy is asked for before
        /// copying starts on a worker thread.
        /// </summary>
        private async Task AddFileAttachmentAsync(string filePath, DocumentAttachmentSourceType sourceType)
        {
            bool busy = false;
            try
            {
                string validationMessage = ValidateAttachmentBeforeAdd(filePath);
                if (validationMessage != null)
                {
                    DaqiqDialogs.Warn(this, "المرفقات", validationMessage + Environment.NewLine + "تم إلغاء إضافة الملف.");
                    return;
                }

                // Runs inside the try with busy still false, so a failure here is logged and shown
                // without touching the busy counter.
                DocumentAttachmentPathHelper.EnsureConfiguredAttachmentRoot(this);

                // Stays null if the user declines the extra copy or AskForExtraCopyPath returns
                // null, and the service is then called with no user path.
                string userCopy = null;
                if (DaqiqDialogs.Confirm(
                        this,
                        "نسخة إضافية اختيارية",
                        "هل تريد حفظ نسخة إضافية من المرفق في مسار مختار بالإضافة إلى المسار الداخلي للنظام؟",
                        "نعم",
                        "لا",
                        defaultYes: false))
                {
                    userCopy = DocumentAttachmentDialogs.AskForExtraCopyPath(this, Path.GetFileName(filePath));
                }

                BeginDocumentBusy("جاري نسخ الملف إلى داخل النظام...");
                busy = true;
                var context = _context;
                var pickedPath = filePath;
                DocumentAttachment added;
                // Image and Pdf have dedicated service methods. Every other source type, File
                // included, goes through AddAttachmentFromFile as a Document, stored SystemOnly
                // when no extra copy path was chosen and SystemAndUser when one was.
                switch (sourceType)
                {
                    case DocumentAttachmentSourceType.Image:
                        added = await Task.Run(() => _service.AddAttachmentFromImage(context, pickedPath, userCopy)).ConfigureAwait(true);
                        break;
                    case DocumentAttachmentSourceType.Pdf:
                        added = await Task.Run(() => _service.AddAttachmentFromPdf(context, pickedPath, userCopy)).ConfigureAwait(true);
                        break;
                    default:
                        added = await Task.Run(() => _service.AddAttachmentFromFile(context, new DocumentAttachmentAddArgs
                        {
                            FilePath = pickedPath,
                            UserSelectedPath = userCopy,
                            SourceType = sourceType,
                            FileCategory = DocumentFileCategory.Document,
                            StorageMode = string.IsNullOrWhiteSpace(userCopy)
                                ? DocumentAttachmentStorageMode.SystemOnly
                                : DocumentAttachmentStorageMode.SystemAndUser
                        })).ConfigureAwait(true);
                        break;
                }
                AttachmentsChangedNotify();
                EndDocumentBusy();
                busy = false;

                await LoadDataAsync(added?.AttachmentID ?? 0).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(AddFileAttachmentAsync),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر إضافة الملف.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("المرفقات", "تعذّر إضافة الملف.", "راجع سجل الأخطاء أو تواصل مع الدعم.", ex);
            }
            finally
            {
                if (busy)
                    EndDocumentBusy();
            }
        }

        /// <summary>
        /// Converts validation failures into a warning text only when the thrown object is exactly
        /// System.Exception. Any derived exception passes through to the caller's catch, where it
        /// is logged and shown as an error instead.
        /// </summary>
        private string ValidateAttachmentBeforeAdd(string filePath)
        {
            try
            {
                _service.ValidateAttachment(filePath);
                return null;
            }
            catch (Exception ex) when (ex.GetType() == typeof(Exception))
            {
                // An exception with a blank message gets a generic "cannot add under current
                // settings" text. Otherwise its trimmed message is used.
                return string.IsNullOrWhiteSpace(ex.Message)
                    ? "لا يمكن إضافة هذا الملف وفق إعدادات النظام الحالية."
                    : ex.Message.Trim();
            }
        }

        /// <summary>
        /// While any busy section is open this refuses silently, so a click during a load or copy
        /// does nothing instead of stacking a second operation. Only a real permission failure
        /// shows a warning.
        /// </summary>
        private bool EnsureCanAddPermission()
        {
            if (_busyDepth > 0)
                return false;
            if (CanAdd())
                return true;

            DaqiqDialogs.Warn(this, "صلاحيات", "ليس لديك صلاحية لإضافة مرفقات.");
            return false;
        }

        /// <summary>
        /// Null when there is no panel or no selected row. Every action handler checks this first.
        /// </summary>
        private DocumentAttachment GetSelectedAttachment()
        {
            return _surface?.SelectedRow?.Attachment;
        }

        /// <summary>
        /// Rebuilds the preview for the selected row. No selection shows a prompt whose text
        /// depends on whether any attachments are loaded. A null preview, an image, a PDF and any
        /// other type each get their own state. A missing file marks the row, and any other failure
        /// is logged once per attachment per load.
        /// </summary>
        private void OnSelectionChanged()
        {
            if (_surface == null)
                return;
            var row = _surface.SelectedRow;
            var a = row?.Attachment;
            string attachmentName = a == null ? null : UiKit.GetAttachmentName(a);
            try
            {
                if (a == null)
                {
                    _surface.ShowPreviewState(
                        null,
                        StatusKind.Neutral,
                        _items.Count == 0 ? "اختر مرفقاً لعرض التفاصيل" : "اختر مرفقاً",
                        null);
                    return;
                }
                // Runs synchronously on the UI thread, so a slow preview lookup delays the
                // selection change in the panel.
                var preview = _service.LoadAttachmentForPreview(a.AttachmentID);
                if (preview == null)
                {
                    _surface.ShowPreviewState(attachmentName, StatusKind.Info, "لا يمكن عرض المرفق الحالي.", null);
                    return;
                }
                if (preview.IsImage)
                    _surface.ShowPreviewImage(attachmentName, UiKit.LoadFrozenImage(preview.FilePath));
                else if (preview.IsPdf)
                    _surface.ShowPreviewState(attachmentName, StatusKind.Pdf, "ملف PDF", "يمكن فتح الملف باستخدام الزر «فتح».");
                else
                    _surface.ShowPreviewState(attachmentName, StatusKind.Info, "معاينة غير مدعومة لهذا النوع من الملفات.", "سيعمل «فتح» عند وجود الملف في المسار المحفوظ.");
            }
            catch (FileNotFoundException)
            {
                // Only a FileNotFoundException marks the row as missing. Other exceptions leave
                // the row as it is and show a generic preview error.
                row?.MarkAsMissing();
                _surface.ShowPreviewState(attachmentName, StatusKind.Error, "الملف غير موجود في المسار المحفوظ.", "تحقق من المسار أو أعد رفع الملف.");
            }
            catch (Exception ex)
            {
                // HashSet.Add returns false for an id already reported, so reselecting the same
                // failing attachment shows the error state again without another log entry.
                if (_previewFailuresReported.Add(a?.AttachmentID ?? 0))
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.Ui,
                        nameof(OnSelectionChanged),
                        nameof(FrmDocumentAttachments),
                        null,
                        "تعذّر عرض المعاينة.",
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                _surface.ShowPreviewState(attachmentName, StatusKind.Error, "تعذّر عرض المعاينة.", "راجع سجل الأحداث أو صلاحيات المجلد.");
            }
        }

        /// <summary>
        /// Opens the viewer modally and passes the document code to it. Viewer failures are logged
        /// and shown, and the list is not reloaded afterwards.
        /// </summary>
        private void OnViewRequested()
        {
            var attachment = GetSelectedAttachment();
            if (attachment == null)
            {
                DaqiqDialogs.Warn(this, "تنبيه", "يرجى اختيار مرفق قبل العرض.");
                return;
            }

            try
            {
                using (var viewer = new FrmDocumentAttachmentViewer(attachment))
                {
                    viewer.SourceDocumentCode = _context?.DocumentCode;
                    viewer.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(OnViewRequested),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر عرض المرفق.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("المرفقات", "تعذّر عرض المرفق.", "راجع سجل الأخطاء أو تواصل مع الدعم.", ex);
            }
        }

        private void OnDeleteRequested()
        {
            var attachment = GetSelectedAttachment();
            if (attachment == null)
            {
                DaqiqDialogs.Warn(this, "تنبيه", "يرجى اختيار مرفق قبل الحذف.");
                return;
            }
            // The lock and delete right are rechecked here from the context, so the rule holds
            // even when the request arrives without the delete button's enabled state being
            // consulted.
            if (_context == null || _context.IsLocked || !_context.CanDelete)
            {
                DaqiqDialogs.Warn(this, "صلاحيات", "ليس لديك صلاحية لحذف المرفقات.");
                return;
            }

            DocumentAttachmentDeleteMode deleteMode = AskDeleteMode(attachment);
            if (deleteMode == DocumentAttachmentDeleteMode.Cancel)
                return;

            try
            {
                // A false result means the service refused the delete, which the message explains
                // as a locked record. Nothing changes and no event is raised in that case.
                bool deleted = _service.DeleteAttachment(attachment.AttachmentID, deleteMode, _context.CurrentUserID);
                if (!deleted)
                {
                    DaqiqDialogs.Warn(this, "تنبيه", "السجل مقفل أو لا يمكن حذفه." + Environment.NewLine + "لا يمكن حذف أو تعديل مرفقات هذا السجل بعد تفعيله.");
                    return;
                }

                AttachmentsChanged?.Invoke(this, EventArgs.Empty);
                // The reload is started without awaiting it. LoadDataAsync catches and reports its
                // own errors, so this handler returns right after the event.
                _ = LoadDataAsync();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(OnDeleteRequested),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر حذف المرفق.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("المرفقات", "تعذّر حذف المرفق.", "راجع سجل الأخطاء أو تواصل مع الدعم.", ex);
            }
        }

        /// <summary>
        /// Choice index 0 removes only the link and index 1 also deletes the archived file. Any
        /// other result, such as closing the dialog, maps to Cancel.
        /// </summary>
        private DocumentAttachmentDeleteMode AskDeleteMode(DocumentAttachment attachment)
        {
            switch (DaqiqDialogs.Choose(
                this,
                "حذف مرفق",
                $"اختر نوع الحذف للمرفق: {UiKit.GetAttachmentName(attachment)}.{Environment.NewLine}لن تُحذف الملفات الموجودة في مسارات العمل الخارجية.",
                new[] { DaqiqDialogs.DeleteLinkOnlyLabel, DaqiqDialogs.DeleteLinkAndFileLabel }))
            {
                case 0:
                    return DocumentAttachmentDeleteMode.RemoveLinkOnly;
                case 1:
                    return DocumentAttachmentDeleteMode.DeleteLinkAndArchivedFile;
                default:
                    return DocumentAttachmentDeleteMode.Cancel;
            }
        }

        private void OnOpenRequested()
        {
            try
            {
                var attachment = GetSelectedAttachment();
                if (attachment == null)
                    return;
                // Falls back through FileName, OriginalFileName and FileExt when no best available
                // path exists. An all-blank result skips the extension check and is passed
                // straight to OpenAttachment.
                string pathToOpen = string.IsNullOrWhiteSpace(attachment.BestAvailablePath)
                    ? (attachment.FileName ?? attachment.OriginalFileName ?? attachment.FileExt ?? string.Empty)
                    : attachment.BestAvailablePath;
                // A path whose extension is not allowed is never opened. The user gets a confirm
                // dialog instead, and a yes answer runs OnSaveAsRequested for the same selected
                // attachment.
                if (!string.IsNullOrWhiteSpace(pathToOpen)
                    && !DocumentAttachmentFileHelper.IsAllowedExtension(pathToOpen))
                {
                    if (DaqiqDialogs.Confirm(
                            this,
                            "فتح مرفق",
                            DocumentAttachmentFileHelper.BuildOpenBlockedMessage(pathToOpen),
                            "رفع الملف من جديد",
                            "إلغاء",
                            defaultYes: false))
                    {
                        OnSaveAsRequested();
                    }

                    return;
                }

                _service.OpenAttachment(attachment);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(OnOpenRequested),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر فتح المرفق.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("المرفقات", "تعذّر فتح المرفق.", "تحقق من وجود الملف في المسار المحفوظ.", ex);
            }
        }

        private void OnOpenFolderRequested()
        {
            try
            {
                var attachment = GetSelectedAttachment();
                if (attachment == null)
                    return;
                _service.OpenAttachmentFolder(attachment);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(OnOpenFolderRequested),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر فتح مجلد المرفقات.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("المرفقات", "تعذّر فتح مجلد المرفقات.", "تحقق من وجود المجلد وصلاحيات الوصول إليه.", ex);
            }
        }

        /// <summary>
        /// The suggested name prefers DisplayName, then OriginalFileName, then FileName. Cancelling
        /// the dialog returns without a success message.
        /// </summary>
        private void OnSaveAsRequested()
        {
            try
            {
                var attachment = GetSelectedAttachment();
                if (attachment == null)
                    return;
                using (var saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.FileName = attachment.DisplayName ?? attachment.OriginalFileName ?? attachment.FileName;
                    saveFileDialog.Filter = "جميع الملفات|*.*";
                    if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    _service.SaveAttachmentAs(attachment, saveFileDialog.FileName);
                    DaqiqDialogs.Success(this, "حفظ الملف");
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(OnSaveAsRequested),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر حفظ نسخة من الملف.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("المرفقات", "تعذّر حفظ نسخة من الملف.", "تحقق من صلاحيات الكتابة في المسار المختار.", ex);
            }
        }

        /// <summary>
        /// The archive label is refreshed whatever the user picked. A success message appears only
        /// when a non-blank root differs from the previous one, compared ignoring case, so
        /// re-picking the same folder in other casing is silent.
        /// </summary>
        private void OnArchiveRootRequested()
        {
            try
            {
                var previousRoot = DocumentAttachmentPathHelper.GetConfiguredAttachmentRoot();
                string selectedRoot = DocumentAttachmentPathHelper.ChangeAttachmentRoot(this);
                RefreshArchiveStatusLabel();
                if (!string.IsNullOrWhiteSpace(selectedRoot) && !string.Equals(previousRoot, selectedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    _surface?.SetFooterState("مجلد الأرشيف", false);
                    DaqiqDialogs.Success(this, "مجلد الأرشيف");
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(OnArchiveRootRequested),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر تحديد مجلد الأرشيف.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                ShowError("مجلد الأرشيف", "تعذّر تحديد مجلد الأرشيف.", "تحقق من صلاحيات الوصول إلى المجلد المختار.", ex);
            }
        }

        /// <summary>
        /// If reading the configured root throws, the error is logged and the label shows a red
        /// dash instead of propagating the exception to the caller.
        /// </summary>
        private void RefreshArchiveStatusLabel()
        {
            if (_surface == null)
                return;

            string root;
            try
            {
                root = DocumentAttachmentPathHelper.GetConfiguredAttachmentRoot();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(RefreshArchiveStatusLabel),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر قراءة مجلد الأرشيف.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                _surface.SetArchiveRoot(null, true);
                return;
            }
            _surface.SetArchiveRoot(root, false);
        }

        /// <summary>
        /// Loads the document's attachments on a worker thread and rebuilds the list. Selection
        /// prefers the given id, then the row selected before the reload, then the first row. For
        /// example, after adding attachment 42 the row with id 42 is selected, and if it is absent
        /// the first row is.
        /// </summary>
        private async Task LoadDataAsync(int preferredAttachmentId = 0)
        {
            // Does nothing with no context or no panel. This covers the window being shown after a
            // failed initialization or a load requested after close.
            if (_context == null || _surface == null)
                return;

            _previewFailuresReported.Clear();
            int targetId = preferredAttachmentId > 0 ? preferredAttachmentId : (_surface.SelectedRow?.AttachmentID ?? 0);
            var context = _context;

            BeginDocumentBusy("جاري تحميل المرفقات...");
            try
            {
                var items = await Task.Run(() => _service.GetByDocument(
                    context.SourceModule,
                    context.SourceDocType,
                    context.SourceDocID,
                    context.PendingToken)).ConfigureAwait(true);

                // The form may have closed while the query ran. Closing clears _surface, so the
                // rows are dropped instead of written into a released panel.
                if (IsDisposed || Disposing || _surface == null)
                    return;

                _items = items ?? new List<DocumentAttachment>();
                _surface.LoadRows(_items.Select(a => new AttachmentRow(a)).ToList(), targetId);
                _surface.ShowCount(_items.Count);
                _surface.SetFooterState(_items.Count == 0 ? "لا توجد مرفقات" : "جاهز", false);
                RefreshArchiveStatusLabel();
                // Called explicitly so the preview always matches the new selection, even when the
                // selection itself did not change.
                OnSelectionChanged();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    nameof(LoadDataAsync),
                    nameof(FrmDocumentAttachments),
                    null,
                    "تعذّر تحميل المرفقات.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                // The error is logged even after close, but the panel reset and dialog only happen
                // while the form and panel still exist.
                if (IsDisposed || Disposing || _surface == null)
                    return;
                _items = new List<DocumentAttachment>();
                _surface.ShowLoadError("تعذّر تحميل المرفقات", "راجع سجل الأخطاء ثم أعد المحاولة.");
                _surface.ShowCount(null);
                _surface.SetFooterState("تعذّر تحميل المرفقات.", true);
                _surface.ShowPreviewState(null, StatusKind.Neutral, "لا توجد معاينة", null);
                ShowError("المرفقات", "تعذّر تحميل المرفقات.", "راجع سجل الأخطاء أو تواصل مع الدعم.", ex);
            }
            finally
            {
                // Runs on every path, including the early returns after close, so the counter
                // opened above is always balanced.
                EndDocumentBusy();
            }
        }

        /// <summary>
        /// Nested sections only increment the counter. The panel shows the newest message but stays
        /// busy until every section has ended.
        /// </summary>
        private void BeginDocumentBusy(string message)
        {
            _busyDepth++;
            if (_surface != null && !IsDisposed)
                _surface.SetBusy(true, message);
        }

        private void EndDocumentBusy()
        {
            // Never drops below zero, so an extra call cannot leave the counter negative and block
            // later busy sections from clearing.
            if (_busyDepth > 0)
                _busyDepth--;
            if (_busyDepth == 0 && _surface != null && !IsDisposed)
                _surface.SetBusy(false, null);
        }

        /// <summary>
        /// When the friendly detail equals the message it is shown once. Otherwise it is added on a
        /// new line below the message. A disposed form is not used as the dialog owner.
        /// </summary>
        private void ShowError(string title, string message, string hint, Exception ex)
        {
            var detail = RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(
                ex,
                message,
                RalveDor.Models.DaqiqErrorCategory.Ui);
            var prefixed = string.Equals(detail, message, StringComparison.Ordinal)
                ? message
                : message + Environment.NewLine + detail;
            DaqiqDialogs.ErrorFromException(IsDisposed ? null : this, title, prefixed, hint, ex);
        }

        /// <summary>
        /// A lock message takes precedence over a missing add right in the reason text. The
        /// protection label depends only on the lock, and the panel joins reason and label with a
        /// dash.
        /// </summary>
        private void RefreshPermissions()
        {
            if (_context == null || _surface == null)
                return;

            bool canAdd = CanAdd();
            bool canDelete = CanDelete();
            string reason = null;
            if (_context.IsLocked)
                reason = "مرفقات السجل مقفلة.";
            else if (!canAdd)
                reason = "ليس لديك صلاحية لإضافة مرفقات.";

            string protect = _context.IsLocked ? "محمي" : "تعديل مسموح";
            _surface.ApplyPermissions(canAdd, canDelete, reason, protect);
        }

        /// <summary>
        /// Either the add or the edit right allows adding, but a locked context blocks it
        /// regardless of rights.
        /// </summary>
        private bool CanAdd()
        {
            return _context != null && !_context.IsLocked && (_context.CanAdd || _context.CanEdit);
        }

        private bool CanDelete()
        {
            return _context != null && !_context.IsLocked && _context.CanDelete;
        }

        private void AttachmentsChangedNotify()
        {
            AttachmentsChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets only form-level size, right-to-left layout and centering. All visible content comes
        /// from the panel added in InitializeSurface.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            // 
            // FrmDocumentAttachments
            // 
            AutoScaleDimensions = new SizeF(7F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1060, 568);
            KeyPreview = true;
            MinimumSize = new Size(980, 520);
            Name = "FrmDocumentAttachments";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "المرفقات";

            ResumeLayout(false);
        }
    }
}

namespace RalveDor.AppForms.Attachments
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using AiTopicModels;

    /// <summary>
    /// The WPF panel FrmDocumentAttachments hosts: toolbar, document header, attachment list,
    /// preview and footer. It raises requests and shows what the form gives it; the form does the
    /// work. Toolbar captions are the request names, as no caption text ships with the repo.
    /// </summary>
    internal sealed class DocumentPanel : UserControl
    {
        /// <summary>
        /// Single selection, because every action works on the one row returned by SelectedRow.
        /// </summary>
        private readonly ListView _list = new ListView { SelectionMode = SelectionMode.Single };
        private readonly ImagePreviewPane _preview = new ImagePreviewPane { Width = 360 };
        private readonly TextBlock _docInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock _count = new TextBlock { Margin = new Thickness(0, 0, 12, 0) };
        private readonly TextBlock _archiveRoot = new TextBlock { Margin = new Thickness(0, 0, 12, 0) };
        private readonly TextBlock _footer = new TextBlock();
        private readonly TextBlock _permission = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(12, 0, 0, 0) };
        private readonly TextBlock _busy = new TextBlock { Foreground = Brushes.Gray, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
        /// <summary>
        /// The first four toolbar buttons, all add or scan actions, are collected here so
        /// ApplyPermissions can enable or disable them together. Delete is kept separately and the
        /// other buttons always stay enabled.
        /// </summary>
        private readonly List<Button> _addButtons = new List<Button>();
        private Button _delete;

        public DocumentPanel()
        {
            FlowDirection = FlowDirection.RightToLeft;
            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            _addButtons.Add(ToolButton(toolbar, nameof(AddFileRequested), () => AddFileRequested?.Invoke()));
            _addButtons.Add(ToolButton(toolbar, nameof(AddPdfRequested), () => AddPdfRequested?.Invoke()));
            _addButtons.Add(ToolButton(toolbar, nameof(AddImageRequested), () => AddImageRequested?.Invoke()));
            _addButtons.Add(ToolButton(toolbar, nameof(ScanRequested), () => ScanRequested?.Invoke()));
            ToolButton(toolbar, nameof(ViewRequested), () => ViewRequested?.Invoke());
            ToolButton(toolbar, nameof(OpenRequested), () => OpenRequested?.Invoke());
            ToolButton(toolbar, nameof(OpenFolderRequested), () => OpenFolderRequested?.Invoke());
            ToolButton(toolbar, nameof(SaveAsRequested), () => SaveAsRequested?.Invoke());
            _delete = ToolButton(toolbar, nameof(DeleteRequested), () => DeleteRequested?.Invoke());
            ToolButton(toolbar, nameof(RefreshRequested), () => RefreshRequested?.Invoke());
            ToolButton(toolbar, nameof(ArchiveRootRequested), () => ArchiveRootRequested?.Invoke());
            ToolButton(toolbar, nameof(CloseRequested), () => CloseRequested?.Invoke());

            // Each column binds to the AttachmentRow property of the same name and uses that name
            // as its header.
            var grid = new GridView();
            grid.Columns.Add(new GridViewColumn { Header = nameof(AttachmentRow.Name), DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AttachmentRow.Name)), Width = 220 });
            grid.Columns.Add(new GridViewColumn { Header = nameof(AttachmentRow.Category), DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AttachmentRow.Category)) });
            grid.Columns.Add(new GridViewColumn { Header = nameof(AttachmentRow.Extension), DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AttachmentRow.Extension)) });
            grid.Columns.Add(new GridViewColumn { Header = nameof(AttachmentRow.SizeText), DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AttachmentRow.SizeText)) });
            grid.Columns.Add(new GridViewColumn { Header = nameof(AttachmentRow.CreatedText), DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AttachmentRow.CreatedText)) });
            grid.Columns.Add(new GridViewColumn { Header = nameof(AttachmentRow.Status), DisplayMemberBinding = new System.Windows.Data.Binding(nameof(AttachmentRow.Status)) });
            _list.View = grid;
            _list.SelectionChanged += (s, e) => SelectionChanged?.Invoke();
            // A double-click with nothing selected raises nothing, so the form's selection warning
            // is never shown from a double-click.
            _list.MouseDoubleClick += (s, e) => { if (SelectedRow != null) ViewRequested?.Invoke(); };
            // The preview pane's buttons reuse the toolbar events, so the form handles them with
            // the same handlers.
            _preview.OpenExternalRequested += () => OpenRequested?.Invoke();
            _preview.OpenFolderRequested += () => OpenFolderRequested?.Invoke();
            _preview.SaveAsRequested += () => SaveAsRequested?.Invoke();

            var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            footer.Children.Add(_count);
            footer.Children.Add(_archiveRoot);
            footer.Children.Add(_footer);
            footer.Children.Add(_permission);

            // Top items dock in the order toolbar, document info, busy text, and the footer docks
            // at the bottom. The preview docks to the Left edge, which sits at the right under
            // right-to-left flow, and the list, added last, fills the remaining space.
            var root = new DockPanel { Margin = new Thickness(12) };
            foreach (UIElement top in new UIElement[] { toolbar, _docInfo, _busy })
            {
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);
            }
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            DockPanel.SetDock(_preview, Dock.Left);
            root.Children.Add(_preview);
            root.Children.Add(_list);
            Content = root;
        }

        public event Action AddFileRequested;
        public event Action AddPdfRequested;
        public event Action AddImageRequested;
        public event Action ScanRequested;
        public event Action ViewRequested;
        public event Action DeleteRequested;
        public event Action OpenRequested;
        public event Action OpenFolderRequested;
        public event Action SaveAsRequested;
        public event Action RefreshRequested;
        public event Action ArchiveRootRequested;
        public event Action CloseRequested;
        public event Action SelectionChanged;

        /// <summary>
        /// Null when nothing is selected or the selected item is not an AttachmentRow.
        /// </summary>
        public AttachmentRow SelectedRow => _list.SelectedItem as AttachmentRow;

        /// <summary>
        /// The five values are joined in a fixed order with a spaced bar between them; the form
        /// passes a dash for any that are missing.
        /// </summary>
        public void SetDocumentInfo(string title, string code, string date, string type, string notes) =>
            _docInfo.Text = string.Join("  |  ", new[] { title, code, date, type, notes });

        /// <summary>Shows the rows and selects the given attachment, else the first row.</summary>
        public void LoadRows(List<AttachmentRow> rows, int selectAttachmentId)
        {
            // A null argument shows an empty list. An id that matches no row falls back to the
            // first row, and an empty list leaves nothing selected.
            _list.ItemsSource = rows ?? new List<AttachmentRow>();
            AttachmentRow target = rows?.FirstOrDefault(r => r.AttachmentID == selectAttachmentId) ?? rows?.FirstOrDefault();
            _list.SelectedItem = target;
            if (target != null) _list.ScrollIntoView(target);
        }

        /// <summary>
        /// A null count shows a dash, which LoadDataAsync uses after a failed load. Numbers use
        /// invariant-culture digits.
        /// </summary>
        public void ShowCount(int? count) =>
            _count.Text = count.HasValue ? count.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";

        public void SetFooterState(string text, bool isError)
        {
            _footer.Text = text ?? string.Empty;
            _footer.Foreground = isError ? Brushes.Firebrick : Brushes.Gray;
        }

        /// <summary>
        /// Only the list is disabled while busy. The toolbar stays clickable, and the form guards
        /// add and scan requests with its busy counter instead.
        /// </summary>
        public void SetBusy(bool busy, string message)
        {
            _busy.Text = message ?? string.Empty;
            _busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            _list.IsEnabled = !busy;
        }

        /// <summary>
        /// A missing root shows a red dash and ignores the root argument. A null root that is not
        /// missing shows as empty text.
        /// </summary>
        public void SetArchiveRoot(string root, bool missing)
        {
            _archiveRoot.Text = missing ? "—" : root ?? string.Empty;
            _archiveRoot.Foreground = missing ? Brushes.Firebrick : Brushes.Gray;
        }

        public void ShowLoadError(string title, string detail)
        {
            _list.ItemsSource = null;
            SetFooterState(title + Environment.NewLine + detail, true);
        }

        public void ShowPreviewImage(string title, BitmapSource image) => _preview.ShowPreview(title, image);

        public void ShowPreviewState(string title, StatusKind kind, string detail, string reason) =>
            _preview.ShowState(title, kind, detail, reason);

        /// <summary>
        /// With no reason the label shows only the protection text. Otherwise it shows the reason,
        /// a dash, and the protection text.
        /// </summary>
        public void ApplyPermissions(bool canAdd, bool canDelete, string reason, string protect)
        {
            foreach (Button add in _addButtons) add.IsEnabled = canAdd;
            _delete.IsEnabled = canDelete;
            _permission.Text = string.IsNullOrWhiteSpace(reason) ? protect ?? string.Empty : reason + " — " + protect;
        }

        /// <summary>
        /// Focus is queued at Input priority, so it runs after higher-priority work already queued,
        /// such as layout and rendering of the loaded rows.
        /// </summary>
        public void DeferFocusGrid() =>
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => _list.Focus()));

        /// <summary>
        /// Adds the button to the toolbar and returns it, so the constructor can keep the add and
        /// delete buttons for permission changes.
        /// </summary>
        private static Button ToolButton(Panel toolbar, string caption, Action click)
        {
            var button = new Button { Content = caption, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
            button.Click += (s, e) => click();
            toolbar.Children.Add(button);
            return button;
        }
    }
}

namespace RalveDor.Classes
{
    using System.Threading.Tasks;
    using RalveDor.Models;

    /// <summary>Opens the attachments window for a document and tells the caller what to do next.</summary>
    public static class DocumentAttachmentDialogHelper
    {
        /// <summary>
        /// Result strings returned by ShowAndGetResultAsync, so callers can compare against these
        /// constants.
        /// </summary>
        public const string ResultCancel = "Cancel";
        public const string ResultNeedSave = "NeedSave";
        public const string ResultDone = "Done";

        /// <summary>
        /// A document with neither an id nor a pending token cannot hold attachments yet, so the
        /// caller must save it first (NeedSave). Otherwise the window is shown modally and Done
        /// comes back once it is closed; no context gives Cancel.
        /// </summary>
        public static Task<string> ShowAndGetResultAsync(DocumentAttachmentContext context, DocumentAttachmentService service)
        {
            // The returned task is always already completed. The window is shown synchronously,
            // and the method only wraps the result in a Task.
            if (context == null) return Task.FromResult(ResultCancel);
            // For example, SourceDocID 0 with a blank token gives NeedSave, while SourceDocID 0
            // with any non-blank pending token still opens the window.
            if (context.SourceDocID <= 0 && string.IsNullOrWhiteSpace(context.PendingToken)) return Task.FromResult(ResultNeedSave);
            using (var window = new RalveDor.AppForms.Attachments.FrmDocumentAttachments(context))
            {
                // Shown without an owner. The using block disposes the form once the modal dialog
                // returns.
                window.ShowDialog();
            }
            return Task.FromResult(ResultDone);
        }
    }
}
