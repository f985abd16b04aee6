using System;

namespace RalveDor.Models
{
    /// <summary>
    /// Main attachment model loaded from dat_document_attachments.
    /// يحتوي على بيانات الملحق + حقول مساعدة للعرض والتحقق + حالة الحذف الناعم.
    /// </summary>
    public sealed class DocumentAttachment
    {
        public int AttachmentID { get; set; }
        public string SourceModule { get; set; }
        public string SourceDocType { get; set; }
        public int SourceDocID { get; set; }
        public string PendingToken { get; set; }
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public string OriginalFileName { get; set; }
        public string FileExt { get; set; }
        public string MimeType { get; set; }
        public long FileSizeBytes { get; set; }
        public string HashSha256 { get; set; }

        public string ArchivedFilePath { get; set; }
        public string UserSelectedPath { get; set; }
        public string OriginalSourcePath { get; set; }

        /// <summary>
        /// These are plain strings here, while DocumentAttachmentAddArgs carries the same
        /// information as enums.
        /// </summary>
        public string SourceType { get; set; }
        public string StorageMode { get; set; }

        /// <summary>
        /// هل نسخة التخزين داخل النظام موجودة فعليًا وجاهزة للاستخدام؟
        /// </summary>
        public bool IsStoredInSystem { get; set; }

        /// <summary>
        /// هل هناك مسار مختار من المستخدم ُمسجّل في الملحق؟
        /// </summary>
        public bool IsStoredInUserPath { get; set; }

        /// <summary>
        /// هل الملف مخزن داخل قاعدة البيانات؟
        /// </summary>
        public bool IsStoredInDb { get; set; }

        public string ScanDeviceName { get; set; }
        public string ScanSettingsJson { get; set; }

        public string FileCategory { get; set; }
        public string Notes { get; set; }
        public int SortOrder { get; set; }

        public string AttachmentStatus { get; set; }
        /// <summary>
        /// Soft delete: the row stays, and DeletedAt, DeletedBy and DeleteReason describe the
        /// deletion.
        /// </summary>
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? DeletedBy { get; set; }
        public string DeleteReason { get; set; }

        public int? CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// هل الملف الأساسي موجود داخل النظام.
        /// عند التخزين بالقاعدة (IsStoredInDb) نعتبر الملف متاحاً بغض النظر عن المسارات.
        /// </summary>
        public bool FileExists
        {
            // Database storage counts as present without any disk check. Otherwise one of the two
            // paths must point to an existing file. Every read touches the file system.
            get
            {
                if (IsStoredInDb)
                {
                    return true;
                }

                // The archived copy is checked before the user-selected path, in the same order as
                // BestAvailablePath.
                if (!string.IsNullOrWhiteSpace(ArchivedFilePath) && System.IO.File.Exists(ArchivedFilePath))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(UserSelectedPath) && System.IO.File.Exists(UserSelectedPath))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// أفضل مسار متاح الآن.
        /// نفضّل النسخة داخل النظام إذا كانت موجودة، وإلا نستخدم المسار المختار إذا كان موجودًا.
        /// </summary>
        public string BestAvailablePath
        {
            // This returns an empty string, never null, when neither file exists. It ignores
            // IsStoredInDb, so a database-stored attachment can have FileExists true and an empty
            // path.
            get
            {
                if (!string.IsNullOrWhiteSpace(ArchivedFilePath) && System.IO.File.Exists(ArchivedFilePath))
                {
                    return ArchivedFilePath;
                }

                if (!string.IsNullOrWhiteSpace(UserSelectedPath) && System.IO.File.Exists(UserSelectedPath))
                {
                    return UserSelectedPath;
                }

                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Context passed from a document screen (Sales Invoice, Receipt, etc.) to the AttachmentControl.
    /// </summary>
    public sealed class DocumentAttachmentContext
    {
        public string SourceModule { get; set; }
        public string SourceDocType { get; set; }
        public int SourceDocID { get; set; }
        public string PendingToken { get; set; }

        public string DocumentTitle { get; set; }
        public string DocumentCode { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string DocumentNotes { get; set; }

        /// <summary>
        /// هل المستند مقفول؟
        /// </summary>
        public bool IsLocked { get; set; }

        public int CurrentUserID { get; set; }

        /// <summary>
        /// These are independent flags, and none implies another within this model.
        /// </summary>
        public bool CanView { get; set; }
        public bool CanAdd { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Arguments for adding an attachment.
    /// </summary>
    public sealed class DocumentAttachmentAddArgs
    {
        public string FilePath { get; set; }
        public string UserSelectedPath { get; set; }
        public string Notes { get; set; }
        public string FileCategory { get; set; }
        public DocumentAttachmentSourceType SourceType { get; set; }
        public DocumentAttachmentStorageMode StorageMode { get; set; }
        public string ScanDeviceName { get; set; }
        public string ScanSettingsJson { get; set; }
    }

    /// <summary>
    /// خيارات المسح السريعة عند الإضافة من الماسح الضوئي.
    /// </summary>
    public sealed class DocumentScanOptionsModel
    {
        public string DeviceName { get; set; }
        /// <summary>
        /// New options default to PDF at 200 DPI in color, stored in the system, with no extra
        /// copy.
        /// </summary>
        public string OutputType { get; set; } = "PDF";
        public int ResolutionDpi { get; set; } = 200;
        public string ColorMode { get; set; } = "Color";
        public bool StoreInSystem { get; set; } = true;
        public string OutputFileName { get; set; }
        public bool SaveExtraCopy { get; set; }
        public string ExtraCopyFolder { get; set; }
    }

    /// <summary>
    /// Preview payload metadata.
    /// </summary>
    public sealed class DocumentAttachmentPreviewData
    {
        public DocumentAttachment Attachment { get; set; }
        public string FilePath { get; set; }
        public bool IsPdf { get; set; }
        public bool IsImage { get; set; }
    }
}
