/*
 * Gates permanent deletions: Ensure throws when Allowed says no, and Allowed checks the current
 * user's delete permission for a key. It denies and logs when no user is signed in or when the
 * check itself throws.
 */
global using MelroliaDeletionGuard = RalveDor.Classes.DaqiqDeletionGuard;
using System;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.Classes
{
    /// <summary>حماية مركزية للحذف النهائي في شاشات الإدارة.</summary>
    public static class DaqiqDeletionGuard
    {
        public static void Ensure(string permissionKey, string entityName)
        {
            if (Allowed(permissionKey, entityName)) return;
            // A null entityName falls back to a generic "this record" wording, and the exception
            // passes through MarkUserFacing before it is thrown.
            throw DaqiqErrorHandling.MarkUserFacing(new UnauthorizedAccessException(
                "لا تملك صلاحية حذف " + (entityName ?? "هذا السجل") + "." + Environment.NewLine +
                "اطلب من المدير منح صلاحية الحذف من شاشة المستخدمين والصلاحيات."));
        }

        public static bool Allowed(string permissionKey, string entityName = null)
        {
            // A null or whitespace key skips the check entirely and allows the deletion, even with
            // no signed-in user.
            if (string.IsNullOrWhiteSpace(permissionKey)) return true;
            try
            {
                if (Auth.CurrentUser == null)
                {
                    DaqiqErrorHandling.LogError(
                        "تثبيت صلاحية الحذف: " + permissionKey + " · " + entityName,
                        DaqiqErrorCategory.Security, "DaqiqDeletionGuard", null,
                        "PermissionKey", "Entity");
                    // With no current user the deletion is refused after logging a security entry.
                    return false;
                }
                return PermissionService.Has(permissionKey, PermAction.Delete);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security,
                    "DaqiqDeletionGuard", null, "PermissionKey", "Entity", null, null, null, DaqiqErrorSeverity.Error);
                // Any exception from the permission lookup denies rather than allows.
                return false;
            }
        }
    }
}
