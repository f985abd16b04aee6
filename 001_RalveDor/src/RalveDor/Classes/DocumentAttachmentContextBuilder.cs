/*
 * Copies a document's identity, display fields, lock state and current user into a new
 * DocumentAttachmentContext, and takes its four permission flags from a PermissionRecord, so every
 * document screen builds the attachment context the same way.
 */
using System;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.Classes
{
    /// <summary>
    /// بناء سياق المرفقات بشكل موحّد حتى لا يتكرر نفس نموذج البناء في كل مستند.
    /// </summary>
    public static class DocumentAttachmentContextBuilder
    {
        public static DocumentAttachmentContext Create(
            string module,
            string docType,
            int docId,
            string pendingToken,
            string title,
            string code,
            DateTime? date,
            string notes,
            bool isLocked,
            int currentUserId,
            PermissionRecord pr)
        {
            // A null PermissionRecord sets CanView, CanAdd, CanEdit and CanDelete all to false, so
            // a missing record denies every attachment action instead of throwing.
            return new DocumentAttachmentContext
            {
                SourceModule = module,
                SourceDocType = docType,
                SourceDocID = docId,
                PendingToken = pendingToken,
                DocumentTitle = title,
                DocumentCode = code,
                DocumentDate = date,
                DocumentNotes = notes,
                IsLocked = isLocked,
                CurrentUserID = currentUserId,
                CanView = pr?.CanView ?? false,
                CanAdd = pr?.CanAdd ?? false,
                CanEdit = pr?.CanEdit ?? false,
                CanDelete = pr?.CanDelete ?? false,
            };
        }
    }
}
