/*
 * Checks whether the current user may view a DevExpress report before preview or design. It looks
 * up the report's runtime class name in the forms catalog and in the permission service. It
 * returns true when there is no report, when the type is not in the catalog, or when the
 * permission record allows viewing; otherwise it warns the user and returns false. Any exception
 * goes to a handler that always returns false and logs only the first unexpected failure.
 */
global using DaqiqReportTemplatePermission = RalveDor.Classes.MelroliaReportTemplatePermission;
using System;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.Classes
{
    /// <summary>Checks the view permission of a report type before DevExpress preview / designer.</summary>
    public static class MelroliaReportTemplatePermission
    {
        public static bool EnsureAllowed(XtraReport report, IWin32Window owner = null)
        {
            if (report == null)
            {
                return true;
            }

            try
            {
                // Uses only the simple class name without its namespace, so two report classes
                // with the same name share one catalog entry.
                string type = report.GetType().Name;
                if (string.IsNullOrWhiteSpace(type))
                {
                    return true;
                }

                PermissionCatalogEntry entry;
                // Report types without a catalog entry pass without a permission check.
                if (!AppFormsCatalog.TryGet(type, out entry) || entry == null)
                {
                    return true;
                }

                PermissionRecord record = PermissionService.For(type);
                // A null record is treated as a denial.
                if (record != null && record.CanView)
                {
                    return true;
                }

                MessageBox.Show(
                    owner,
                    "ليس لديك صلاحية فتح هذا التقرير: " + (entry.Title ?? type) + Environment.NewLine +
                        "An acl-report or permissive GrantAll row is required.",
                    "Access to Reports",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                return ReportPermissionEnforceFailure(ex, owner);
            }
        }

        /// <summary>
        /// Static and never reset, so only the first unexpected failure after the class loads is
        /// logged.
        /// </summary>
        private static bool _permissionFailureLogged;

        private static bool ReportPermissionEnforceFailure(Exception ex, IWin32Window owner)
        {
            // Validation-type exceptions show their friendly message and block the report without
            // being logged.
            if (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                MessageBox.Show(
                    owner,
                    MelroliaErrorHandling.ToUserFriendlyMessage(
                        ex,
                        null,
                        MelroliaErrorCategory.Printing),
                    "Access to Reports",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // Stays empty on later failures and when logging throws, in which case the message
            // shows "—" instead of a debug ID.
            string debugId = string.Empty;
            try
            {
                if (!_permissionFailureLogged)
                {
                    // Set before logging, so a logging call that throws is not retried on the next
                    // failure.
                    _permissionFailureLogged = true;
                    debugId = MelroliaErrorHandling.LogException(
                        ex,
                        MelroliaErrorCategory.Printing,
                        "EnsureAllowed",
                        null,
                        nameof(MelroliaReportTemplatePermission));
                }
            }
            catch (Exception logEx)
            {
                // A failure to log is recorded at Info severity, and the report is still blocked.
                MelroliaErrorHandling.LogNonCritical(logEx, "Resolve ACL:log", MelroliaErrorCategory.Printing, null, "MelroliaReportTemplatePermission", MelroliaErrorSeverity.Info);
            }

            MessageBox.Show(
                owner,
                "تعذّر التحقّق من صلاحيات القالب — تم حظر الطباعة كإجراء آمن." + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(debugId) ? "—" : Environment.NewLine + "Debug ID: " + debugId),
                "Access to Reports",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            // Every unexpected error blocks the report.
            return false;
        }
    }
}
