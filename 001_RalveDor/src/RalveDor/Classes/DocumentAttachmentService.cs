/*
 * Stores files attached to business documents and serves them back. A picked, PDF, image or
 * scanned file is first validated. It is then copied into a per-document archive folder, a
 * user-chosen path, or both, and described by a row in document_attachments. When the blob table
 * and the IsStoredInDb column exist, its bytes also go into document_attachment_blobs in 1 MiB
 * chunks, in the same transaction as the row. Open, save-as and preview all get a local file
 * through ResolveOrMaterializeLocalPath, which rebuilds a verified copy from the chunks when no
 * matching file is on disk. Attachments added before the document has an ID carry a pending token
 * until LinkPendingAttachmentsIfNeeded moves them to the real ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RalveDor.Classes
{
    public sealed partial class DocumentAttachmentService
    {
        /// <summary>
        /// Database helper behind the three query wrappers below and behind the transactional
        /// insert, so every query in this class runs through it.
        /// </summary>
        private readonly DatabaseAccess xClsDb = new DatabaseAccess();
        private readonly ClsMain _xClsMain = ClsMain.Instance;

        /// <summary>حجم كل قطعة عند تخزين ملف كبير في MEDIUMBLOB</summary>
        private const int BlobChunkSizeBytes = 1024 * 1024;
        /// <summary>
        /// Prefers the user's full name and falls back to the user name; NULLIF turns empty strings
        /// into NULL, so the alias is NULL when both are empty or when the LEFT JOIN finds no user.
        /// </summary>
        private const string CreatedByNameColumn =
            "COALESCE(NULLIF(u.FullName, ''), NULLIF(u.UserName, '')) AS CreatedByName";

        /// <summary>
        /// Returns every row for the document, including soft-deleted and DELETED_LINK rows, which
        /// GetAttachmentCount leaves out. The token test compares IFNULL of both sides, so a null
        /// token and an empty one match each other. A saved document (token null) therefore sees
        /// rows whose token was cleared on linking, while docId 0 with token "abc" sees only rows
        /// carrying "abc".
        /// </summary>
        public List<DocumentAttachment> GetByDocument(string module, string docType, int docId, string pendingToken = null)
        {
            // Each row goes through MapRow; ordering by AttachmentID after SortOrder keeps the
            // list stable when two rows share a sort order.
            return GetTable(@"
SELECT da.AttachmentID,
       da.SourceModule,
       da.SourceDocType,
       da.SourceDocID,
       da.PendingToken,
       da.FileName,
       da.DisplayName,
       da.OriginalFileName,
       da.FileExt,
       da.MimeType,
       da.FileSizeBytes,
       da.HashSha256,
       da.ArchivedFilePath,
       da.UserSelectedPath,
       da.OriginalSourcePath,
       da.SourceType,
       da.StorageMode,
       da.IsStoredInSystem,
       da.IsStoredInUserPath,
       da.IsStoredInDb,
       da.ScanDeviceName,
       da.ScanSettingsJson,
       da.FileCategory,
       da.Notes,
       da.SortOrder,
       da.AttachmentStatus,
       da.IsDeleted,
       da.DeletedAt,
       da.DeletedBy,
       da.DeleteReason,
       da.CreatedBy,
       " + CreatedByNameColumn + @",
       da.CreatedAt,
       da.UpdatedAt
FROM document_attachments da
LEFT JOIN users u ON u.UserID = da.CreatedBy
WHERE da.SourceModule = @module
  AND da.SourceDocType = @docType
  AND da.SourceDocID = @docId
  AND IFNULL(da.PendingToken, '') = IFNULL(@pendingToken, '')
ORDER BY da.SortOrder, da.AttachmentID",
                new MySqlParameter("@module", MySqlDbType.VarChar) { Value = module ?? string.Empty },
                new MySqlParameter("@docType", MySqlDbType.VarChar) { Value = docType ?? string.Empty },
                new MySqlParameter("@docId", MySqlDbType.Int32) { Value = docId },
                new MySqlParameter("@pendingToken", MySqlDbType.VarChar) { Value = pendingToken ?? string.Empty })
                .AsEnumerable()
                .Select(MapRow)
                .ToList();
        }

        /// <summary>
        /// Counts only live attachments: rows flagged IsDeleted and rows whose link was removed are
        /// excluded, so this can be lower than GetByDocument's list length. A null scalar becomes
        /// 0.
        /// </summary>
        public int GetAttachmentCount(string module, string docType, int docId, string pendingToken = null)
        {
            return Convert.ToInt32(ExecuteScalar(@"
SELECT COUNT(*)
FROM document_attachments
WHERE SourceModule = @module
  AND SourceDocType = @docType
  AND SourceDocID = @docId
  AND IFNULL(PendingToken, '') = IFNULL(@pendingToken, '')
  AND IFNULL(IsDeleted, 0) = 0
  AND AttachmentStatus <> 'DELETED_LINK'",
                new MySqlParameter("@module", MySqlDbType.VarChar) { Value = module ?? string.Empty },
                new MySqlParameter("@docType", MySqlDbType.VarChar) { Value = docType ?? string.Empty },
                new MySqlParameter("@docId", MySqlDbType.Int32) { Value = docId },
                new MySqlParameter("@pendingToken", MySqlDbType.VarChar) { Value = pendingToken ?? string.Empty }) ?? 0);
        }

        /// <summary>
        /// Main add path, which the PDF, image and scanner helpers all end in. It validates the
        /// source, copies it according to the storage mode, builds the model and then inserts it
        /// with or without blob chunks. With UserOnly and no UserSelectedPath nothing is copied,
        /// yet a row is still written with both stored-in flags false and FileName taken from the
        /// source file.
        /// </summary>
        public DocumentAttachment AddAttachmentFromFile(DocumentAttachmentContext context, DocumentAttachmentAddArgs args)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (args == null) throw new ArgumentNullException(nameof(args));

            // Validation runs before any folder is created or file copied, so a rejected file
            // leaves nothing behind on disk.
            ValidateAttachment(args.FilePath);

            // Only check for modes that actually write into the system attachments root;
            // UserOnly doesn't touch it.
            if (args.StorageMode == DocumentAttachmentStorageMode.SystemOnly
                || args.StorageMode == DocumentAttachmentStorageMode.SystemAndUser)
            {
                DocumentAttachmentPathHelper.EnsureConfiguredAttachmentRoot();
            }

            var originalName = Path.GetFileName(args.FilePath);
            // The extension is lower-cased once and reused for the MIME lookup and the stored
            // FileExt; a file with no extension gives an empty string.
            var fileExt = (Path.GetExtension(args.FilePath) ?? string.Empty).ToLowerInvariant();
            var mimeType = DocumentAttachmentFileHelper.GetMimeType(fileExt);
            // The size is read from the source before copying and is later compared with the file
            // on disk when the attachment is read back.
            var fileSize = new FileInfo(args.FilePath).Length;

            string archivedPath = null;
            string userSelectedPath = null;

            if (args.StorageMode == DocumentAttachmentStorageMode.SystemOnly ||
                args.StorageMode == DocumentAttachmentStorageMode.SystemAndUser)
            {
                // The folder comes from module, document type, document year and either the ID or
                // PENDING_ plus the token; see EnsureAttachmentFolder.
                var archiveFolder = EnsureAttachmentFolder(context.SourceModule, context.SourceDocType, context.SourceDocID, context.PendingToken, context.DocumentDate);
                var archivedFileName = BuildArchivedFileName(context, originalName);
                archivedPath = Path.Combine(archiveFolder, archivedFileName);
                // The returned path is the one actually written (made absolute), and it replaces
                // the combined path so the stored ArchivedFilePath matches the file on disk.
                archivedPath = CopyFileToDestination(args.FilePath, archivedPath, overwrite: true);
            }

            if (args.StorageMode == DocumentAttachmentStorageMode.UserOnly ||
                args.StorageMode == DocumentAttachmentStorageMode.SystemAndUser)
            {
                // UserSelectedPath is used as a full destination file path, not a folder; with
                // overwrite on, an existing file there is replaced.
                if (!string.IsNullOrWhiteSpace(args.UserSelectedPath))
                    userSelectedPath = CopyFileToDestination(args.FilePath, args.UserSelectedPath, overwrite: true);
            }

            // A positive SourceDocID decides two things at once: the token is dropped and the
            // status is LINKED; otherwise the token is kept and the status is PENDING. The hash is
            // taken from the archive copy when there is one, else from the source file.
            // IsStoredInDb here is only provisional, because InsertAttachment sets it again.
            // CreatedAt is local time, while the INSERT writes the server's NOW().
            var attachment = new DocumentAttachment
            {
                SourceModule = context.SourceModule,
                SourceDocType = context.SourceDocType,
                SourceDocID = context.SourceDocID,
                PendingToken = context.SourceDocID > 0 ? null : context.PendingToken,
                FileName = archivedPath != null ? Path.GetFileName(archivedPath) : Path.GetFileName(args.FilePath),
                DisplayName = originalName,
                OriginalFileName = originalName,
                FileExt = fileExt,
                MimeType = mimeType,
                FileSizeBytes = fileSize,
                HashSha256 = ComputeFileHash(archivedPath ?? args.FilePath),
                ArchivedFilePath = archivedPath,
                UserSelectedPath = userSelectedPath,
                OriginalSourcePath = args.FilePath,
                SourceType = args.SourceType.ToString(),
                StorageMode = args.StorageMode.ToString(),
                IsStoredInSystem = !string.IsNullOrWhiteSpace(archivedPath),
                IsStoredInUserPath = !string.IsNullOrWhiteSpace(userSelectedPath),
                IsStoredInDb = ResolveUseIsStoredInDb(),
                ScanDeviceName = args.ScanDeviceName,
                ScanSettingsJson = args.ScanSettingsJson,
                FileCategory = string.IsNullOrWhiteSpace(args.FileCategory) ? "DOCUMENT" : args.FileCategory,
                Notes = args.Notes,
                SortOrder = GetNextSortOrder(context.SourceModule, context.SourceDocType, context.SourceDocID, context.PendingToken),
                AttachmentStatus = context.SourceDocID > 0 ? "LINKED" : "PENDING",
                IsDeleted = false,
                CreatedBy = context.CurrentUserID,
                CreatedAt = DateTime.Now
            };

            // Chunks are read from the archive copy first, then the user copy, then the original,
            // so the stored bytes come from the file the hash was taken from whenever an archive
            // copy exists.
            var pathForBlob = (archivedPath ?? userSelectedPath) ?? args.FilePath;
            attachment.AttachmentID = InsertAttachment(attachment, pathForBlob);
            return attachment;
        }

        /// <summary>
        /// Wraps AddAttachmentFromFile with category PDF. It is SystemOnly when no user path is
        /// given and SystemAndUser otherwise, so an archive copy is always made.
        /// </summary>
        public DocumentAttachment AddAttachmentFromPdf(DocumentAttachmentContext context, string pdfPath, string userSelectedPath = null, string notes = null)
        {
            return AddAttachmentFromFile(context, new DocumentAttachmentAddArgs
            {
                FilePath = pdfPath,
                UserSelectedPath = userSelectedPath,
                Notes = notes,
                FileCategory = "PDF",
                SourceType = DocumentAttachmentSourceType.Pdf,
                StorageMode = string.IsNullOrWhiteSpace(userSelectedPath)
                    ? DocumentAttachmentStorageMode.SystemOnly
                    : DocumentAttachmentStorageMode.SystemAndUser
            });
        }

        /// <summary>
        /// Same as the PDF helper but with category IMAGE and source type Image; the file's
        /// extension is checked only by ValidateAttachment's allowed list.
        /// </summary>
        public DocumentAttachment AddAttachmentFromImage(DocumentAttachmentContext context, string imagePath, string userSelectedPath = null, string notes = null)
        {
            return AddAttachmentFromFile(context, new DocumentAttachmentAddArgs
            {
                FilePath = imagePath,
                UserSelectedPath = userSelectedPath,
                Notes = notes,
                FileCategory = "IMAGE",
                SourceType = DocumentAttachmentSourceType.Image,
                StorageMode = string.IsNullOrWhiteSpace(userSelectedPath)
                    ? DocumentAttachmentStorageMode.SystemOnly
                    : DocumentAttachmentStorageMode.SystemAndUser
            });
        }

        /// <summary>
        /// Scans a page to a temp file first, then files it like any other attachment. The extra
        /// copy keeps the scanned file's name inside ExtraCopyFolder. StoreInSystem plus an extra
        /// copy gives SystemAndUser, StoreInSystem alone gives SystemOnly, and an extra copy alone
        /// gives UserOnly. With neither, the method throws after the scan has already run.
        /// </summary>
        public DocumentAttachment AddAttachmentFromScanner(DocumentAttachmentContext context, DocumentScanOptionsModel scanOptions)
        {
            if (scanOptions == null) throw new ArgumentNullException(nameof(scanOptions));

            var scannedPath = ScanAndArchive(scanOptions);
            var userSelectedPath = scanOptions.SaveExtraCopy && !string.IsNullOrWhiteSpace(scanOptions.ExtraCopyFolder)
                ? Path.Combine(scanOptions.ExtraCopyFolder, Path.GetFileName(scannedPath))
                : null;

            DocumentAttachmentStorageMode storageMode;
            if (scanOptions.StoreInSystem && !string.IsNullOrWhiteSpace(userSelectedPath))
                storageMode = DocumentAttachmentStorageMode.SystemAndUser;
            else if (scanOptions.StoreInSystem)
                storageMode = DocumentAttachmentStorageMode.SystemOnly;
            else if (!string.IsNullOrWhiteSpace(userSelectedPath))
                storageMode = DocumentAttachmentStorageMode.UserOnly;
            else
                throw new Exception("لا يوجد مكان حفظ محدد للمستند الممسوح ضوئياً.");

            // The whole options object is serialized into ScanSettingsJson. The category is PDF
            // only when OutputType equals "PDF" exactly, and IMAGE otherwise.
            return AddAttachmentFromFile(context, new DocumentAttachmentAddArgs
            {
                FilePath = scannedPath,
                UserSelectedPath = userSelectedPath,
                FileCategory = scanOptions.OutputType == "PDF" ? "PDF" : "IMAGE",
                Notes = "مستند مرفوع من الماسحة الضوئية",
                SourceType = DocumentAttachmentSourceType.Scanner,
                StorageMode = storageMode,
                ScanDeviceName = scanOptions.DeviceName,
                ScanSettingsJson = JsonConvert.SerializeObject(scanOptions)
            });
        }

        /// <summary>
        /// Dispatches on the delete mode; any other enum value returns false and changes nothing.
        /// </summary>
        public bool DeleteAttachment(int attachmentId, DocumentAttachmentDeleteMode deleteMode, int currentUserId)
        {
            switch (deleteMode)
            {
                case DocumentAttachmentDeleteMode.RemoveLinkOnly:
                    return RemoveAttachmentLinkOnly(attachmentId, currentUserId);
                case DocumentAttachmentDeleteMode.DeleteLinkAndArchivedFile:
                    return DeleteAttachmentAndFile(attachmentId, currentUserId);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Marks the row DELETED_LINK and records who removed it and when. IsDeleted, the files on
        /// disk and the blob chunks are left as they are, so GetByDocument still lists the row
        /// while GetAttachmentCount no longer counts it. Returns true when a row with that ID was
        /// matched.
        /// </summary>
        public bool RemoveAttachmentLinkOnly(int attachmentId, int currentUserId)
        {
            return ExecuteNonQuery(@"
UPDATE document_attachments
SET AttachmentID = AttachmentID,
    IsDeleted = IsDeleted,
    AttachmentStatus = 'DELETED_LINK',
    DeletedAt = NOW(),
    DeletedBy = @deletedBy,
    DeleteReason = 'REMOVE_LINK'
WHERE AttachmentID = @attachmentId",
                new MySqlParameter("@attachmentId", MySqlDbType.Int32) { Value = attachmentId },
                new MySqlParameter("@deletedBy", MySqlDbType.Int32) { Value = currentUserId }) > 0;
        }

        /// <summary>
        /// Deletes in a fixed order: load the row, delete the archive file, try to delete the
        /// library copy, drop the chunks, then flag the row. Returns false for an unknown ID. The
        /// copy at UserSelectedPath is not deleted here.
        /// </summary>
        public bool DeleteAttachmentAndFile(int attachmentId, int currentUserId)
        {
            var model = GetAttachmentById(attachmentId);
            if (model == null)
                return false;

            var systemPath = model.ArchivedFilePath;
            // A failed archive delete throws a user-facing error before any database change, so
            // the row and its chunks stay exactly as they were.
            if (!string.IsNullOrWhiteSpace(systemPath) && File.Exists(systemPath))
            {
                try
                {
                    File.Delete(systemPath);
                }
                catch (IOException ex)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(
                        new IOException("لم يتمكن البرنامج من حذف الملف أثناء التشغيل. أغلق البرنامج وحاول مرة أخرى.", ex));
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw MelroliaErrorHandling.MarkUserFacing(
                        new UnauthorizedAccessException("لا توجد صلاحية كافية لحذف الملف. أغلق البرنامج وحاول مرة أخرى.", ex));
                }
            }

            // createFolder is false so that deleting never creates the _Library folder. The
            // library copy is skipped when it is the archive path, which has already been handled.
            var primaryPath = GetAttachmentPrimaryPath(model, createFolder: false);
            if (!string.IsNullOrWhiteSpace(primaryPath) &&
                !string.Equals(primaryPath, systemPath, StringComparison.OrdinalIgnoreCase))
            {
                // Failures here are swallowed, so a locked library copy can remain after the row
                // is flagged deleted.
                TryDeleteLocalFileSafely(primaryPath);
            }

            // Chunk rows are removed only when blob storage exists in the schema; both branches
            // then run the same update, which clears all three stored-in flags.
            if (ResolveUseIsStoredInDb())
            {
                ExecuteNonQuery(@"
DELETE FROM document_attachment_blobs
WHERE AttachmentID = @attachmentId",
                    new MySqlParameter("@attachmentId", MySqlDbType.Int32) { Value = attachmentId });

                return ExecuteNonQuery(@"
UPDATE document_attachments
SET IsDeleted = 1,
    AttachmentStatus = 'DELETED_FILE',
    IsStoredInSystem = 0,
    IsStoredInUserPath = 0,
    IsStoredInDb = 0,
    DeletedAt = NOW(),
    DeletedBy = @deletedBy,
    DeleteReason = 'DELETE_FILE'
WHERE AttachmentID = @attachmentId",
                    new MySqlParameter("@attachmentId", MySqlDbType.Int32) { Value = attachmentId },
                    new MySqlParameter("@deletedBy", MySqlDbType.Int32) { Value = currentUserId }) > 0;
            }
            else
            {
                return ExecuteNonQuery(@"
UPDATE document_attachments
SET IsDeleted = 1,
    AttachmentStatus = 'DELETED_FILE',
    IsStoredInSystem = 0,
    IsStoredInUserPath = 0,
    IsStoredInDb = 0,
    DeletedAt = NOW(),
    DeletedBy = @deletedBy,
    DeleteReason = 'DELETE_FILE'
WHERE AttachmentID = @attachmentId",
                    new MySqlParameter("@attachmentId", MySqlDbType.Int32) { Value = attachmentId },
                    new MySqlParameter("@deletedBy", MySqlDbType.Int32) { Value = currentUserId }) > 0;
            }
        }

        /// <summary>
        /// Returns quietly for a null attachment. The resolved path may be a library copy rebuilt
        /// from the database, which is why the extension allow-list is checked again at open time.
        /// The file is then handed to the shell, so it opens in whatever program is associated with
        /// its extension.
        /// </summary>
        public void OpenAttachment(DocumentAttachment attachment)
        {
            if (attachment == null) return;

            var path = ResolveOrMaterializeLocalPath(attachment);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("تعذر العثور على ملف المرفق.", path);

            if (!DocumentAttachmentFileHelper.IsAllowedExtension(path))
                throw MelroliaErrorHandling.MarkUserFacing(
                    new InvalidOperationException(DocumentAttachmentFileHelper.BuildOpenBlockedMessage(path)));

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Uses the same path resolution as OpenAttachment, so the folder shown may be the _Library
        /// folder rather than the archive folder; /select highlights the file in Explorer.
        /// </summary>
        public void OpenAttachmentFolder(DocumentAttachment attachment)
        {
            if (attachment == null) return;

            var path = ResolveOrMaterializeLocalPath(attachment);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("تعذر العثور على ملف المرفق.", path);

            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }

        /// <summary>
        /// Copies the resolved local file to savePath, creating its folder first and replacing any
        /// file already there. A savePath that resolves to the source file itself is returned
        /// without copying.
        /// </summary>
        public void SaveAttachmentAs(DocumentAttachment attachment, string savePath)
        {
            if (attachment == null) return;

            var sourcePath = ResolveOrMaterializeLocalPath(attachment);

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("تعذر العثور على ملف المرفق.", sourcePath);

            DocumentAttachmentFileHelper.EnsureDirectory(Path.GetDirectoryName(savePath));
            CopyFileToDestination(sourcePath, savePath, overwrite: true);
        }

        /// <summary>
        /// Checks run in a fixed order: path given, file exists, extension allowed, not empty, size
        /// limit. The limit is 50 × 1024 × 1024 = 52,428,800 bytes; a file of exactly that size
        /// passes and one byte more fails. Only the extension failure is marked user-facing.
        /// </summary>
        public void ValidateAttachment(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new Exception("الملف غير محدد.");

            if (!File.Exists(filePath))
                throw new Exception("ملف المرفق غير موجود.");

            if (!DocumentAttachmentFileHelper.IsAllowedExtension(filePath))
                throw MelroliaErrorHandling.MarkUserFacing(new Exception(
                    DocumentAttachmentFileHelper.BuildAttachBlockedMessage(filePath)));

            var info = new FileInfo(filePath);
            if (info.Length <= 0)
                throw new Exception("الملف فارغ ولا يمكن إرفاقه.");

            if (info.Length > (50L * 1024 * 1024))
                throw new Exception("تجاوز الملف الحد الأقصى المسموح به (50 ميجابايت).");
        }

        /// <summary>
        /// Layout: root / database folder / module / docType / year / id, with module, type and id
        /// folder names passed through SafeFolderName. The year comes from the document date, or
        /// from today when none is given. For example, docId 57 gives folder "57", while docId 0
        /// with token "abc" gives "PENDING_abc".
        /// </summary>
        public string EnsureAttachmentFolder(string module, string docType, int docId, string pendingToken, DateTime? docDate)
        {
            var targetDate = docDate ?? DateTime.Now;
            var yearFolder = targetDate.Year.ToString();
            // With no ID and no token, a fresh GUID is used, so every such call creates a new,
            // unrelated folder.
            var idFolder = docId <= 0 ? "PENDING_" + (pendingToken ?? Guid.NewGuid().ToString("N")) : docId.ToString();
            // Calling this also makes sure the configured attachment root exists before the path
            // is built from it.
            var rootPath = DocumentAttachmentPathHelper.EnsureConfiguredAttachmentRoot();

            var folderPath = Path.Combine(
                rootPath,
                DocumentAttachmentPathHelper.GetCurrentSafeDatabaseFolder(),
                DocumentAttachmentPathHelper.SafeFolderName(module),
                DocumentAttachmentPathHelper.SafeFolderName(docType),
                yearFolder,
                DocumentAttachmentPathHelper.SafeFolderName(idFolder));

            DocumentAttachmentFileHelper.EnsureDirectory(folderPath);
            return folderPath;
        }

        /// <summary>
        /// Builds module_docType_doc_timestamp_name plus extension, where doc is the ID, the token,
        /// or PENDING. For example, module Sales, type Invoice, ID 57 and original receipt.pdf give
        /// Sales_Invoice_57_ followed by yyyyMMdd_HHmmss, then _receipt.pdf, each part first passed
        /// through SafeFileName. The timestamp has one-second precision.
        /// </summary>
        public string BuildArchivedFileName(DocumentAttachmentContext context, string originalFileName)
        {
            var safeName = Path.GetFileNameWithoutExtension(originalFileName) ?? "file";
            var ext = Path.GetExtension(originalFileName) ?? string.Empty;

            safeName = DocumentAttachmentPathHelper.SafeFileName(safeName);
            var docPart = context.SourceDocID <= 0 ? (context.PendingToken ?? "PENDING") : context.SourceDocID.ToString();
            var module = DocumentAttachmentPathHelper.SafeFileName(context.SourceModule);
            var docType = DocumentAttachmentPathHelper.SafeFileName(context.SourceDocType);
            var safeDoc = DocumentAttachmentPathHelper.SafeFileName(docPart);
            // Only the extension is kept raw apart from having /, \ and : replaced, so its case is
            // preserved here even though FileExt in the row is lower-cased.
            var safeExt = string.IsNullOrEmpty(ext) ? string.Empty : ext.Replace('/', '_').Replace('\\', '_').Replace(':', '_');

            return string.Format("{0}_{1}_{2}_{3:yyyyMMdd_HHmmss}_{4}{5}",
                module,
                docType,
                safeDoc,
                DateTime.Now,
                safeName,
                safeExt);
        }

        /// <summary>
        /// Returns null for an unknown ID. When no local file can be found or rebuilt, it clears
        /// IsStoredInDb on the row before throwing, so that the next read does not expect chunks.
        /// </summary>
        public DocumentAttachmentPreviewData LoadAttachmentForPreview(int attachmentId)
        {
            var a = GetAttachmentById(attachmentId);
            if (a == null)
                return null;

            var localPath = ResolveOrMaterializeLocalPath(a);
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            {
                TryMarkAttachmentBlobMissing(a.AttachmentID);
                throw new FileNotFoundException(
                    "تم تحويل هذا المرفق إلى وضع مؤقت: لا في النظام ولا في مكان المستخدم ولا في قاعدة البيانات. ارفع الملف مجدداً أو اجعله في مكان الإدارة يدوياً.");
            }

            // The stored FileExt wins over the path's extension. Both are lower-cased, so ".PDF"
            // from either source still sets IsPdf.
            var ext = (a.FileExt ?? Path.GetExtension(localPath) ?? string.Empty).ToLowerInvariant();
            return new DocumentAttachmentPreviewData
            {
                Attachment = a,
                FilePath = localPath,
                IsPdf = ext == ".pdf",
                IsImage = DocumentAttachmentFileHelper.IsImageExtension(ext)
            };
        }

        /// <summary>
        /// Moves pending attachments onto the saved document's ID; it does nothing and returns 0
        /// without an ID or a token. The blob rows are updated first because the second statement
        /// clears the PendingToken that the join uses to find them. The result adds the affected
        /// counts of both statements, so two attachments with three chunk rows can return 5 rather
        /// than 2.
        /// </summary>
        public int LinkPendingAttachmentsIfNeeded(string module, string docType, int docId, string pendingToken, int currentUserId)
        {
            if (docId <= 0 || string.IsNullOrWhiteSpace(pendingToken))
                return 0;

            return ExecuteNonQuery(@"
UPDATE document_attachment_blobs b
INNER JOIN document_attachments a ON a.AttachmentID = b.AttachmentID
SET b.SourceDocID = @docId
WHERE a.SourceModule = @module
  AND a.SourceDocType = @docType
  AND a.PendingToken = @pendingToken",
                new MySqlParameter("@docId", MySqlDbType.Int32) { Value = docId },
                new MySqlParameter("@module", MySqlDbType.VarChar) { Value = module ?? string.Empty },
                new MySqlParameter("@docType", MySqlDbType.VarChar) { Value = docType ?? string.Empty },
                new MySqlParameter("@pendingToken", MySqlDbType.VarChar) { Value = pendingToken ?? string.Empty }) +
              ExecuteNonQuery(@"
UPDATE document_attachments
SET SourceDocID = @docId,
    PendingToken = NULL,
    AttachmentStatus = CASE
        WHEN AttachmentStatus = 'PENDING' THEN 'LINKED'
        ELSE AttachmentStatus
    END
WHERE SourceModule = @module
  AND SourceDocType = @docType
  AND PendingToken = @pendingToken",
                new MySqlParameter("@docId", MySqlDbType.Int32) { Value = docId },
                new MySqlParameter("@module", MySqlDbType.VarChar) { Value = module ?? string.Empty },
                new MySqlParameter("@docType", MySqlDbType.VarChar) { Value = docType ?? string.Empty },
                new MySqlParameter("@pendingToken", MySqlDbType.VarChar) { Value = pendingToken ?? string.Empty });
        }

        /// <summary>
        /// Fills a new DataTable through the database helper; callers get an empty table when
        /// nothing matches.
        /// </summary>
        private DataTable GetTable(string sql, params MySqlParameter[] parameters)
        {
            var table = new DataTable();
            xClsDb.GetData(sql, parameters, table);
            return table;
        }

        private object ExecuteScalar(string sql, params MySqlParameter[] parameters)
        {
            return xClsDb.ExecuteScalar(sql, parameters);
        }

        private int ExecuteNonQuery(string sql, params MySqlParameter[] parameters)
        {
            return xClsDb.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// Picks the insert path. Without blob storage, or without a readable source file, a plain
        /// row is written with IsStoredInDb false. Otherwise the row and all its chunks are written
        /// on the one connection and transaction that InTransaction supplies, and the new ID is
        /// returned.
        /// </summary>
        private int InsertAttachment(DocumentAttachment model, string sourceFilePath)
        {
            if (!ResolveUseIsStoredInDb() || string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                model.IsStoredInDb = false;
                return InsertAttachment(model);
            }

            var insertedId = 0;
            model.IsStoredInDb = true;
            xClsDb.InTransaction((cn, tran) =>
            {
                using (var cmd = new MySqlCommand(@"
INSERT INTO document_attachments
(SourceModule, SourceDocType, SourceDocID, PendingToken, FileName, DisplayName, OriginalFileName, FileExt, MimeType,
 FileSizeBytes, HashSha256, ArchivedFilePath, UserSelectedPath, OriginalSourcePath, SourceType, StorageMode,
 IsStoredInSystem, IsStoredInUserPath, IsStoredInDb, ScanDeviceName, ScanSettingsJson, FileCategory, Notes, SortOrder,
 AttachmentStatus, IsDeleted, CreatedBy, CreatedAt)
VALUES
(@SourceModule, @SourceDocType, @SourceDocID, @PendingToken, @FileName, @DisplayName, @OriginalFileName, @FileExt, @MimeType,
 @FileSizeBytes, @HashSha256, @ArchivedFilePath, @UserSelectedPath, @OriginalSourcePath, @SourceType, @StorageMode,
 @IsStoredInSystem, @IsStoredInUserPath, @IsStoredInDb, @ScanDeviceName, @ScanSettingsJson, @FileCategory, @Notes, @SortOrder,
 @AttachmentStatus, @IsDeleted, @CreatedBy, NOW());
SELECT LAST_INSERT_ID();", cn, tran))
                {
                    cmd.CommandTimeout = 120;
                    AddAttachmentParameters(cmd, model);
                    // Added on its own because AddAttachmentParameters never sets @IsStoredInDb;
                    // only this INSERT lists that column.
                    cmd.Parameters.AddWithValue("@IsStoredInDb", model.IsStoredInDb);
                    insertedId = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }

                // Checked before any chunk is written, so chunks never refer to an ID of zero.
                if (insertedId <= 0)
                    throw new InvalidOperationException("Document attachment insert failed.");

                InsertAttachmentBlob(cn, tran, insertedId, sourceFilePath);
            });

            return insertedId;
        }

        /// <summary>
        /// Plain insert, used when there is nothing to store as a blob. Its column list leaves out
        /// IsStoredInDb, so that column takes the table's default. The command's connection is
        /// closed in the finally if it is still open after the scalar read.
        /// </summary>
        private int InsertAttachment(DocumentAttachment model)
        {
            using (var cmd = xClsDb.CreateCommand(@"
INSERT INTO document_attachments
(SourceModule, SourceDocType, SourceDocID, PendingToken, FileName, DisplayName, OriginalFileName, FileExt, MimeType,
 FileSizeBytes, HashSha256, ArchivedFilePath, UserSelectedPath, OriginalSourcePath, SourceType, StorageMode,
 IsStoredInSystem, IsStoredInUserPath, ScanDeviceName, ScanSettingsJson, FileCategory, Notes, SortOrder,
 AttachmentStatus, IsDeleted, CreatedBy, CreatedAt)
VALUES
(@SourceModule, @SourceDocType, @SourceDocID, @PendingToken, @FileName, @DisplayName, @OriginalFileName, @FileExt, @MimeType,
 @FileSizeBytes, @HashSha256, @ArchivedFilePath, @UserSelectedPath, @OriginalSourcePath, @SourceType, @StorageMode,
 @IsStoredInSystem, @IsStoredInUserPath, @ScanDeviceName, @ScanSettingsJson, @FileCategory, @Notes, @SortOrder,
 @AttachmentStatus, @IsDeleted, @CreatedBy, NOW());
SELECT LAST_INSERT_ID();"))
            {
                AddAttachmentParameters(cmd, model);
                try
                {
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                finally
                {
                    if (cmd.Connection != null && cmd.Connection.State == ConnectionState.Open)
                        cmd.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Replaces all chunks for the attachment: existing rows are deleted first, so running it
        /// twice, as a backfill can, does not double the data. Chunks are numbered from 0 in file
        /// order, which is the order ResolveOrMaterializeLocalPath reassembles them. A 2.5 MiB file
        /// gives chunks 0 and 1 of 1,048,576 bytes and chunk 2 of 524,288 bytes.
        /// </summary>
        private static void InsertAttachmentBlob(MySqlConnection cn, MySqlTransaction tran, int attachmentId, string sourceFilePath)
        {
            using (var del = new MySqlCommand(
                "DELETE FROM document_attachment_blobs WHERE AttachmentID = @AttachmentID", cn, tran))
            {
                del.Parameters.Add("@AttachmentID", MySqlDbType.Int32).Value = attachmentId;
                del.ExecuteNonQuery();
            }

            var buffer = new byte[BlobChunkSizeBytes];
            var chunkIndex = 0;

            // FileShare.ReadWrite lets the file be read while another program still has it open
            // for writing.
            using (var stream = new FileStream(
                sourceFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A full buffer is passed as is; this works because each insert finishes
                    // before the next Read overwrites the buffer. Only the last, shorter read is
                    // copied to a trimmed array, so no stale bytes are stored.
                    var payload = read == buffer.Length
                        ? buffer
                        : buffer.Take(read).ToArray();

                    using (var chunkCmd = new MySqlCommand(
                        "INSERT INTO document_attachment_blobs (AttachmentID, ChunkIndex, DataChunk) VALUES (@AttachmentID, @ChunkIndex, @DataChunk)",
                        cn,
                        tran))
                    {
                        chunkCmd.CommandTimeout = 120;
                        chunkCmd.Parameters.Add("@AttachmentID", MySqlDbType.Int32).Value = attachmentId;
                        chunkCmd.Parameters.Add("@ChunkIndex", MySqlDbType.Int32).Value = chunkIndex++;
                        chunkCmd.Parameters.Add("@DataChunk", MySqlDbType.MediumBlob, payload.Length).Value = payload;
                        chunkCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// عند الحفظ بدون MEDIUMBLOB نهائياً، نُسند الـ BLOB من النسخة الموصولة بعد الحفظ
        /// لكي يبقى المرفق متاحاً عند النقل إلى أجهزة أخرى.
        /// </summary>
        public static bool TryBackfillBlobFromDiskStatic(DatabaseAccess db, int attachmentId, string localFilePath)
        {
            // Returns false without touching anything when the ID, path or file is missing, or
            // when the schema has no blob table or IsStoredInDb column. Otherwise it writes the
            // chunks and sets the flag in one transaction.
            if (db == null || attachmentId <= 0 || string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
                return false;
            try
            {
                if (!MelroliaSchemaContract.TablesExist(db, "document_attachment_blobs")
                    || !MelroliaSchemaContract.ColumnExistsSafe(db, "document_attachments", "IsStoredInDb"))
                    return false;

                db.InTransaction((cn, tran) =>
                {
                    InsertAttachmentBlob(cn, tran, attachmentId, localFilePath);

                    using (var cmd = new MySqlCommand(
                        "UPDATE document_attachments SET IsStoredInDb = 1 WHERE AttachmentID = @AttachmentID",
                        cn,
                        tran))
                    {
                        cmd.Parameters.Add("@AttachmentID", MySqlDbType.Int32).Value = attachmentId;
                        cmd.ExecuteNonQuery();
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                // Best-effort: never break the save flow.
                MelroliaErrorHandling.LogNonCritical(ex, "DocumentAttachmentService.TryBackfillBlobFromDiskStatic",
                    MelroliaErrorCategory.Database, null,
                    "Failed to backfill attachment blob from disk.",
                    MelroliaErrorSeverity.Info);
                return false;
            }
        }

        /// <summary>
        /// Returns the SHA-256 as 64 lower-case hex characters with the dashes removed, or null
        /// when the path is blank or the file is absent. A null result means no hash is stored,
        /// which later turns off hash checks for that attachment.
        /// </summary>
        private static string ComputeFileHash(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Copies by streaming, never overwrites a different existing file (unless
        /// <paramref name="overwrite"/>), and disambiguates a colliding destination name
        /// when overwriting is not allowed.
        /// </summary>
        private static string CopyFileToDestination(
            string sourcePath,
            string destinationPath,
            bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentException("مسار الملف المصدر غير محدد.", nameof(sourcePath));

            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("مسار الملف الوجهة غير محدد.", nameof(destinationPath));

            // Both paths are made absolute so that the same file written two ways, relative and
            // absolute, is recognised below.
            var src = Path.GetFullPath(sourcePath);
            var dest = Path.GetFullPath(destinationPath);

            if (!File.Exists(src))
                throw new FileNotFoundException("ملف المصدر غير موجود.", src);

            var destinationDirectory = Path.GetDirectoryName(dest);
            if (string.IsNullOrWhiteSpace(destinationDirectory))
                throw new Exception("تعذر تحديد مجلد الملف الوجهة.");

            DocumentAttachmentFileHelper.EnsureDirectory(destinationDirectory);

            // When source and destination are the same file, compared ignoring case, nothing is
            // copied and the path is returned as it is.
            if (string.Equals(src, dest, StringComparison.OrdinalIgnoreCase))
                return dest;

            // GetUniqueFilePath picks another name when overwriting is not allowed; every caller
            // in this class passes overwrite true.
            if (!overwrite && File.Exists(dest))
                dest = DocumentAttachmentFileHelper.GetUniqueFilePath(dest);

            if (overwrite && File.Exists(dest))
            {
                // The read-only bit is cleared first because otherwise the File.Delete below would
                // fail on that file.
                var attrs = File.GetAttributes(dest);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(dest, attrs & ~FileAttributes.ReadOnly);
            }

            // The copy goes to a uniquely named temp file beside the destination and is moved into
            // place afterwards, so the destination is never left half-written. Flush(true) pushes
            // the data to disk before the move.
            var tempPath = dest + ".tmp_" + Guid.NewGuid().ToString("N");
            try
            {
                using (var sourceStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var destinationStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    sourceStream.CopyTo(destinationStream);
                    destinationStream.Flush(true);
                }

                // The old file is deleted first because File.Move does not replace an existing
                // target.
                if (overwrite && File.Exists(dest))
                    File.Delete(dest);

                File.Move(tempPath, dest);
                return dest;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access and I/O errors are rethrown as plain exceptions with a user-readable
                // message, with the original kept as the inner exception.
                throw new Exception("لا توجد صلاحيات كافية لحفظ المرفق في المسار المحدد.", ex);
            }
            catch (IOException ex)
            {
                throw new Exception("تعذر نسخ الملف إلى المسار المحدد. تحقق من المساحة والصلاحيات.", ex);
            }
            finally
            {
                try
                {
                    // After a successful move the temp file no longer exists; this only cleans up
                    // after a failed copy, and any failure here is ignored.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Deletes a file when present and ignores I/O, access and unsupported-path errors, so
        /// callers cannot fail on cleanup. A blank path is a no-op.
        /// </summary>
        private static void TryDeleteLocalFileSafely(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (IOException)
            {
                // best-effort cleanup: the file may still be in use by another process
            }
            catch (UnauthorizedAccessException)
            {
                // best-effort cleanup
            }
            catch (NotSupportedException)
            {
            }
        }

        // WIA (Windows Image Acquisition): scanner device type, the JPEG transfer format and the
        // item properties for colour intent (6146), horizontal (6147) and vertical (6148) resolution.
        private const string WiaDeviceManagerProgId = "WIA.DeviceManager";
        private const int WiaScannerDeviceType = 1;
        private const string WiaJpegFormat = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>The scanners WIA lists on this machine, by name; none where WIA is not present.</summary>
        public List<string> GetScanDevices()
        {
            // Returns an empty list when the WIA device manager ProgID is not registered.
            // Otherwise it walks every device WIA lists and keeps only the names of those whose
            // type is the scanner type.
            var names = new List<string>();
            Type managerType = Type.GetTypeFromProgID(WiaDeviceManagerProgId);
            if (managerType == null) return names;
            dynamic manager = Activator.CreateInstance(managerType);
            foreach (dynamic info in manager.DeviceInfos)
            {
                if ((int)info.Type == WiaScannerDeviceType)
                    names.Add(Convert.ToString(info.Properties["Name"].Value, CultureInfo.InvariantCulture));
            }
            return names;
        }

        /// <summary>
        /// Scans one page from the chosen scanner at the chosen resolution and colour into the temp
        /// folder, and makes a PDF of it when PDF output is asked for. Returns the file to archive.
        /// </summary>
        private static string ScanAndArchive(DocumentScanOptionsModel options)
        {
            // Throws InvalidOperationException with the ProgID as its message when WIA is absent,
            // and with the requested device name when no scanner of that name is found. Names are
            // compared ignoring case, and the first match is connected.
            Type managerType = Type.GetTypeFromProgID(WiaDeviceManagerProgId)
                ?? throw new InvalidOperationException(WiaDeviceManagerProgId);
            dynamic manager = Activator.CreateInstance(managerType);
            dynamic device = null;
            foreach (dynamic info in manager.DeviceInfos)
            {
                if ((int)info.Type == WiaScannerDeviceType
                    && string.Equals(Convert.ToString(info.Properties["Name"].Value, CultureInfo.InvariantCulture), options.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    device = info.Connect();
                    break;
                }
            }
            if (device == null) throw new InvalidOperationException(options.DeviceName);

            // WIA collections are 1-based, so index 1 is the device's first item, the one whose
            // properties are set and which is transferred.
            dynamic item = device.Items[1];
            // Colour mode maps to the intent value: "Grayscale" gives 2, "BlackWhite" gives 4, and
            // anything else, including null, gives 1. Both resolution properties receive the same
            // DPI.
            int intent = string.Equals(options.ColorMode, "Grayscale", StringComparison.OrdinalIgnoreCase) ? 2
                : string.Equals(options.ColorMode, "BlackWhite", StringComparison.OrdinalIgnoreCase) ? 4 : 1;
            item.Properties["6146"].Value = intent;
            item.Properties["6147"].Value = options.ResolutionDpi;
            item.Properties["6148"].Value = options.ResolutionDpi;
            dynamic image = item.Transfer(WiaJpegFormat);

            // A blank output name becomes Scan_ plus a second-precision timestamp; a given name is
            // only trimmed, and the scan is saved as a .jpg in the temp folder.
            string baseName = string.IsNullOrWhiteSpace(options.OutputFileName)
                ? "Scan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                : options.OutputFileName.Trim();
            string jpgPath = Path.Combine(Path.GetTempPath(), baseName + ".jpg");
            // Any file of the same name left in the temp folder is removed before the new image is
            // saved there.
            TryDeleteLocalFileSafely(jpgPath);
            image.SaveFile(jpgPath);
            // Any output type other than PDF, ignoring case, returns the JPEG itself.
            if (!string.Equals(options.OutputType, "PDF", StringComparison.OrdinalIgnoreCase)) return jpgPath;

            // The PDF takes the JPEG's name with a .pdf extension; the JPEG is removed once the
            // PDF has been written.
            string pdfPath = Path.ChangeExtension(jpgPath, ".pdf");
            CreatePdfFromImage(jpgPath, pdfPath);
            TryDeleteLocalFileSafely(jpgPath);
            return pdfPath;
        }

        /// <summary>
        /// Writes a single-page PDF whose page is exactly the image's physical size. Points are
        /// pixels × 72 ÷ DPI, so 2480 pixels at 300 DPI give a page 595.2 points wide. The image is
        /// drawn from the origin to fill the whole page.
        /// </summary>
        private static void CreatePdfFromImage(string imagePath, string pdfPath)
        {
            using (var pdf = new PdfDocument())
            {
                var page = pdf.AddPage();
                using (var image = XImage.FromFile(imagePath))
                {
                    var widthPoint = image.PixelWidth * 72d / image.HorizontalResolution;
                    var heightPoint = image.PixelHeight * 72d / image.VerticalResolution;
                    page.Width = XUnit.FromPoint(widthPoint);
                    page.Height = XUnit.FromPoint(heightPoint);

                    using (var gfx = XGraphics.FromPdfPage(page))
                    {
                        gfx.DrawImage(image, 0, 0, widthPoint, heightPoint);
                    }
                }

                pdf.Save(pdfPath);
            }
        }

        private void AddAttachmentParameters(MySqlCommand cmd, DocumentAttachment model)
        {
            cmd.Parameters.AddWithValue("@SourceModule", model.SourceModule ?? string.Empty);
            cmd.Parameters.AddWithValue("@SourceDocType", model.SourceDocType ?? string.Empty);
            cmd.Parameters.AddWithValue("@SourceDocID", model.SourceDocID);
            cmd.Parameters.AddWithValue("@PendingToken", (object)model.PendingToken ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@FileName", model.FileName ?? string.Empty);
            cmd.Parameters.AddWithValue("@DisplayName", (object)model.DisplayName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@OriginalFileName", (object)model.OriginalFileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@FileExt", (object)model.FileExt ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@MimeType", (object)model.MimeType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@FileSizeBytes", model.FileSizeBytes);
            cmd.Parameters.AddWithValue("@HashSha256", (object)model.HashSha256 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ArchivedFilePath", (object)model.ArchivedFilePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@UserSelectedPath", (object)model.UserSelectedPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@OriginalSourcePath", (object)model.OriginalSourcePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@SourceType", model.SourceType ?? DocumentAttachmentSourceType.File.ToString());
            cmd.Parameters.AddWithValue("@StorageMode", model.StorageMode ?? DocumentAttachmentStorageMode.SystemOnly.ToString());
            cmd.Parameters.AddWithValue("@IsStoredInSystem", model.IsStoredInSystem);
            cmd.Parameters.AddWithValue("@IsStoredInUserPath", model.IsStoredInUserPath);
            cmd.Parameters.AddWithValue("@ScanDeviceName", (object)model.ScanDeviceName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ScanSettingsJson", (object)model.ScanSettingsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@FileCategory", (object)model.FileCategory ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Notes", (object)model.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@SortOrder", model.SortOrder);
            cmd.Parameters.AddWithValue("@AttachmentStatus", model.AttachmentStatus ?? "LINKED");
            cmd.Parameters.AddWithValue("@IsDeleted", model.IsDeleted);
            cmd.Parameters.AddWithValue("@CreatedBy", model.CreatedBy ?? (object)DBNull.Value);
        }

        /// <summary>
        /// Works with both the named column list and SELECT *, because each helper gives a default
        /// for a missing column as well as for DBNull. A null CreatedAt becomes the current time,
        /// which keeps the library-path year valid.
        /// </summary>
        private DocumentAttachment MapRow(DataRow row)
        {
            return new DocumentAttachment
            {
                AttachmentID = GetInt(row, "AttachmentID"),
                SourceModule = GetString(row, "SourceModule"),
                SourceDocType = GetString(row, "SourceDocType"),
                SourceDocID = GetInt(row, "SourceDocID"),
                PendingToken = GetString(row, "PendingToken"),
                FileName = GetString(row, "FileName"),
                DisplayName = GetString(row, "DisplayName"),
                OriginalFileName = GetString(row, "OriginalFileName"),
                FileExt = GetString(row, "FileExt"),
                MimeType = GetString(row, "MimeType"),
                FileSizeBytes = GetLong(row, "FileSizeBytes"),
                HashSha256 = GetString(row, "HashSha256"),
                ArchivedFilePath = GetString(row, "ArchivedFilePath"),
                UserSelectedPath = GetString(row, "UserSelectedPath"),
                OriginalSourcePath = GetString(row, "OriginalSourcePath"),
                SourceType = GetString(row, "SourceType"),
                StorageMode = GetString(row, "StorageMode"),
                IsStoredInSystem = GetBool(row, "IsStoredInSystem"),
                IsStoredInUserPath = GetBool(row, "IsStoredInUserPath"),
                IsStoredInDb = GetBool(row, "IsStoredInDb"),
                ScanDeviceName = GetString(row, "ScanDeviceName"),
                ScanSettingsJson = GetString(row, "ScanSettingsJson"),
                FileCategory = GetString(row, "FileCategory"),
                Notes = GetString(row, "Notes"),
                SortOrder = GetInt(row, "SortOrder"),
                AttachmentStatus = GetString(row, "AttachmentStatus"),
                IsDeleted = GetBool(row, "IsDeleted"),
                DeletedAt = GetDate(row, "DeletedAt"),
                DeletedBy = GetNullableInt(row, "DeletedBy"),
                DeleteReason = GetString(row, "DeleteReason"),
                CreatedBy = GetNullableInt(row, "CreatedBy"),
                CreatedByName = GetString(row, "CreatedByName"),
                CreatedAt = GetDate(row, "CreatedAt") ?? DateTime.Now,
                UpdatedAt = GetDate(row, "UpdatedAt")
            };
        }

        /// <summary>
        /// Each of these readers returns null, 0 or false both when the column is absent from the
        /// table and when its value is DBNull.
        /// </summary>
        private static string GetString(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToString(row[columnName])
                : null;
        }

        private static int GetInt(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToInt32(row[columnName])
                : 0;
        }

        private static int? GetNullableInt(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? (int?)Convert.ToInt32(row[columnName])
                : null;
        }

        private static long GetLong(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? Convert.ToInt64(row[columnName])
                : 0;
        }

        private static bool GetBool(DataRow row, string columnName)
        {
            // Convert.ToBoolean accepts the numeric 0/1 that MySQL returns for boolean-like
            // columns.
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value && Convert.ToBoolean(row[columnName]);
        }

        private static DateTime? GetDate(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && row[columnName] != DBNull.Value
                ? (DateTime?)Convert.ToDateTime(row[columnName])
                : null;
        }

        /// <summary>
        /// Returns the row whatever its status, deleted ones included, or null when the ID does not
        /// exist.
        /// </summary>
        private DocumentAttachment GetAttachmentById(int attachmentId)
        {
            var table = GetTable(@"
SELECT * FROM document_attachments
WHERE AttachmentID = @AttachmentID
LIMIT 1",
                new MySqlParameter("@AttachmentID", MySqlDbType.Int32) { Value = attachmentId });

            return table.Rows.Count == 0 ? null : MapRow(table.Rows[0]);
        }

        /// <summary>
        /// True only when both the chunk table and the IsStoredInDb column exist. The schema is
        /// asked on each call, and every blob read or write in this class depends on the answer.
        /// </summary>
        private bool ResolveUseIsStoredInDb()
        {
            return MelroliaSchemaContract.TablesExist(xClsDb, "document_attachment_blobs")
                && MelroliaSchemaContract.ColumnExistsSafe(xClsDb, "document_attachments", "IsStoredInDb");
        }

        /// <summary>
        /// Returns one more than the highest SortOrder for the document, counting deleted rows too,
        /// and 1 for the first attachment. For example, existing orders 1, 2 and 5 give 6.
        /// </summary>
        private int GetNextSortOrder(string module, string docType, int docId, string pendingToken)
        {
            return Convert.ToInt32(ExecuteScalar(@"
SELECT IFNULL(MAX(SortOrder), 0) + 1
FROM document_attachments
WHERE SourceModule = @module
  AND SourceDocType = @docType
  AND SourceDocID = @docId
  AND IFNULL(PendingToken, '') = IFNULL(@pendingToken, '')",
                new MySqlParameter("@module", MySqlDbType.VarChar) { Value = module ?? string.Empty },
                new MySqlParameter("@docType", MySqlDbType.VarChar) { Value = docType ?? string.Empty },
                new MySqlParameter("@docId", MySqlDbType.Int32) { Value = docId },
                new MySqlParameter("@pendingToken", MySqlDbType.VarChar) { Value = pendingToken ?? string.Empty }) ?? 1);
        }

        /// <summary>
        /// Only clears IsStoredInDb; AttachmentStatus and any chunk rows are left unchanged.
        /// </summary>
        private void TryMarkAttachmentBlobMissing(int attachmentId)
        {
            ExecuteNonQuery(@"
UPDATE document_attachments
SET IsStoredInDb = 0
WHERE AttachmentID = @AttachmentID",
                new MySqlParameter("@AttachmentID", MySqlDbType.Int32) { Value = attachmentId });
        }

        /// <summary>
        /// Finds a usable local file in three tiers. First comes BestAvailablePath, checked by size
        /// and then hash when a hash is stored. Next is the _Library copy, checked by size and
        /// hash. Last, a library copy is rebuilt from the chunks. When none works, it returns the
        /// first-tier path, or an empty string, and callers decide by checking that the file
        /// exists. Null input gives an empty string.
        /// </summary>
        public string ResolveOrMaterializeLocalPath(DocumentAttachment att)
        {
            if (att == null) return string.Empty;

            var archived = att.BestAvailablePath;
            if (!string.IsNullOrWhiteSpace(archived) && File.Exists(archived))
            {
                // With no stored hash, the first-tier file is accepted without any size check.
                var okHash = true;
                if (!string.IsNullOrWhiteSpace(att.HashSha256))
                {
                    var fileInfo = new FileInfo(archived);
                    // A size mismatch rejects the file without hashing, which avoids reading a
                    // large wrong file in full.
                    if (att.FileSizeBytes > 0 && fileInfo.Length != att.FileSizeBytes)
                    {
                        okHash = false;
                    }
                    else
                    {
                        okHash = string.Equals(
                            ComputeFileHash(archived),
                            att.HashSha256.Trim(),
                            StringComparison.OrdinalIgnoreCase);
                    }
                }

                if (okHash)
                {
                    // A verified file whose row is not flagged as stored in the database has its
                    // chunks written now; the in-memory model is updated only when that write
                    // succeeds.
                    if (!att.IsStoredInDb && att.AttachmentID > 0 && ResolveUseIsStoredInDb()
                        && TryBackfillBlobFromDiskStatic(xClsDb, att.AttachmentID, archived))
                    {
                        att.IsStoredInDb = true;
                    }

                    return archived;
                }
            }

            // createFolder is true here because this path may be written to when the chunks are
            // reassembled below.
            var primary = GetAttachmentPrimaryPath(att, createFolder: true);
            if (!string.IsNullOrWhiteSpace(primary) && File.Exists(primary))
            {
                var okRecovered = true;
                // Unlike the first tier, the size is checked here even when no hash is stored, and
                // the hash is checked only after the size matches.
                if (att.FileSizeBytes > 0 && new FileInfo(primary).Length != att.FileSizeBytes)
                    okRecovered = false;
                else if (!string.IsNullOrWhiteSpace(att.HashSha256))
                    okRecovered = string.Equals(ComputeFileHash(primary), att.HashSha256.Trim(), StringComparison.OrdinalIgnoreCase);

                if (okRecovered)
                    return primary;
            }

            // Rebuilding needs a saved row, a library path and blob storage; without any of them
            // the first-tier value is returned unverified.
            if (att.AttachmentID <= 0 || string.IsNullOrWhiteSpace(primary) || !ResolveUseIsStoredInDb())
                return archived ?? string.Empty;

            var chunkTable = GetTable(@"
SELECT DataChunk FROM document_attachment_blobs
WHERE AttachmentID = @AttachmentID
ORDER BY ChunkIndex",
                new MySqlParameter("@AttachmentID", MySqlDbType.Int32) { Value = att.AttachmentID });

            if (chunkTable == null || chunkTable.Rows.Count == 0)
                return archived ?? string.Empty;

            // Chunks are written to a temp file beside the library path, so a failed or mismatched
            // rebuild never replaces that file.
            var tempPath = primary + ".tmp_" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    foreach (DataRow dr in chunkTable.Rows)
                    {
                        var chunk = dr["DataChunk"] as byte[];
                        // Null or empty chunk values are skipped rather than written as zero
                        // bytes.
                        if (chunk != null && chunk.Length > 0)
                            stream.Write(chunk, 0, chunk.Length);
                    }

                    stream.Flush(true);
                }

                // With a stored hash, a mismatch throws and the finally removes the temp file.
                // Without a hash, the assembled bytes are accepted as they are.
                if (!string.IsNullOrWhiteSpace(att.HashSha256) &&
                    !string.Equals(ComputeFileHash(tempPath), att.HashSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("تجميع البلوب لا يطابق بصمة الملف المسجلة (SHA256).");
                }

                // An existing library file that failed the checks above is removed first, since
                // File.Move will not overwrite it.
                if (File.Exists(primary))
                    TryDeleteLocalFileSafely(primary);

                File.Move(tempPath, primary);

                // After a successful rebuild the row is flagged as stored and its status set to
                // LINKED whatever it was before, whenever the flag was off or the status was
                // BLOB_MISSING.
                if (!att.IsStoredInDb || string.Equals(att.AttachmentStatus, "BLOB_MISSING", StringComparison.OrdinalIgnoreCase))
                {
                    ExecuteNonQuery(@"
UPDATE document_attachments SET IsStoredInDb = 1, AttachmentStatus = 'LINKED'
WHERE AttachmentID = @AttachmentID",
                        new MySqlParameter("@AttachmentID", MySqlDbType.Int32) { Value = att.AttachmentID });
                    att.IsStoredInDb = true;
                }

                return primary;
            }
            finally
            {
                // After a successful move the temp file no longer exists, so this only matters
                // when writing, hashing or moving failed.
                TryDeleteLocalFileSafely(tempPath);
            }
        }

        /// <summary>
        /// Builds root / database folder / _Library / year / ID_name plus extension. For example,
        /// ID 42 with original file invoice.pdf and FileExt "pdf" gives 42_invoice.pdf, the missing
        /// dot being added. Returns null for a null model, an ID of zero or less, or any exception.
        /// </summary>
        private string GetAttachmentPrimaryPath(DocumentAttachment att, bool createFolder)
        {
            if (att == null || att.AttachmentID <= 0) return null;

            try
            {
                var safeExt = (att.FileExt ?? Path.GetExtension(att.FileName ?? att.OriginalFileName ?? string.Empty) ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(safeExt) && !safeExt.StartsWith(".", StringComparison.Ordinal))
                    safeExt = "." + safeExt;
                // Separators and colons are replaced so the extension cannot add folders or a
                // drive to the path.
                safeExt = safeExt.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
                var safeName = DocumentAttachmentPathHelper.SafeFileName(
                    Path.GetFileNameWithoutExtension(att.OriginalFileName ?? att.DisplayName ?? att.FileName ?? "file"));
                // The year comes from CreatedAt, but a default date such as year 1 falls back to
                // the current year so that the folder name stays reasonable.
                int year = att.CreatedAt.Year >= 1900 ? att.CreatedAt.Year : DateTime.Now.Year;
                var folder = Path.Combine(
                    DocumentAttachmentPathHelper.EnsureConfiguredAttachmentRoot(),
                    DocumentAttachmentPathHelper.GetCurrentSafeDatabaseFolder(),
                    "_Library",
                    year.ToString(CultureInfo.InvariantCulture));
                if (createFolder)
                    DocumentAttachmentPathHelper.EnsureDirectory(folder);

                return Path.Combine(
                    folder,
                    att.AttachmentID.ToString(CultureInfo.InvariantCulture) + "_" + safeName + safeExt);
            }
            catch
            {
                return null;
            }
        }
    }
}
