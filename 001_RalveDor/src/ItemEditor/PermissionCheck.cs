/*
 * Decides whether a permission record allows access by calling the supplied predicates in order. A
 * null record is refused, and a record that isGranted accepts passes. Otherwise a fallback check
 * decides, or, in the second method, an approval request, and that method also reports refusals
 * through showDenied.
 */
using System;
using RalveDor.Permission;

namespace ItemEditor
{
    internal static class PermissionCheck
    {
        /// <summary>
        /// Returns the fallback's answer only when isGranted is absent or returns false. With no
        /// fallback the result is false.
        /// </summary>
        public static bool CheckAccess(PermissionRecord record, Func<PermissionRecord, bool> isGranted,
            Func<PermissionRecord, bool> fallbackCheck)
        {
            if (record == null) return false;
            if (isGranted != null && isGranted(record)) return true;
            if (fallbackCheck != null) return fallbackCheck(record);
            return false;
        }
        public static bool CheckAccessWithFallback(PermissionRecord record,
            Func<PermissionRecord, bool> isGranted,
            Func<PermissionRecord, bool> needsApproval,
            Func<string, string, bool> requestApproval,
            Action<string> showDenied, string deniedMessage, string approvalTitle, string approvalMessage)
        {
            if (record == null)
            {
                if (showDenied != null) showDenied(deniedMessage);
                return false;
            }
            if (isGranted != null && isGranted(record)) return true;
            if (needsApproval != null && needsApproval(record))
            {
                // The requester's answer is returned as is, so a false reply here shows no denied
                // message.
                if (requestApproval != null)
                    return requestApproval(approvalTitle, approvalMessage);
                if (showDenied != null) showDenied(deniedMessage);
                return false;
            }
            if (showDenied != null) showDenied(deniedMessage);
            return false;
        }
    }
}
