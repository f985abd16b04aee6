global using MelroliaCompanyFinancialPrivacyService = RalveDor.Permission.DaqiqCompanyFinancialPrivacyService;
using System;
using RalveDor.AppClasses.UserAndLogin;

namespace RalveDor.Permission
{
    /// <summary>
    /// حماية الخصوصية المالية على مستوى الشركة — منفصلة عن تدفق المصادقة.
    ///
    /// هدف الخصوصية: منع الصراف والكاشير والمحاسب ومدخل البيانات من رؤية الأرقام المالية
    /// الإجمالية للشركة بأكملها.
    ///
    /// المالك <c>SiteOwner</c> والمدير الأعلى <c>000005</c> = <see cref="IsAdmin"/> (true دائماً).
    /// </summary>
    public static class DaqiqCompanyFinancialPrivacyService
    {
        /// <summary>معرف دور الإدارة العليا في <c>users.role_id</c>.</summary>
        public const int AdminRoleId = 1;

        /// <summary>معرف دور الكاشير في قاعدة الإنتاج.</summary>
        public const int CashierRoleId = 7;

        /// <summary>
        /// مدير أعلى — يتجاوز جميع أقفال الخصوصية المالية.
        /// يشمل تعريف <see cref="PermissionService.IsCurrentUserAdministrator"/>.
        /// </summary>
        public static bool IsAdmin(int? userId = null)
        {
            try
            {
                // Checked first. This call may reload the current user's rights when the revision
                // check is due.
                if (PermissionService.IsCurrentUserAdministrator)
                    return true;

                User u = Auth.CurrentUser;
                if (u != null)
                {
                    // The tests below look only at the logged-in user's record and names. So they
                    // hold even when the permission load failed.
                    if (u.RoleID.GetValueOrDefault() == AdminRoleId)
                        return true;

                    string un = (u.UserName ?? string.Empty).Trim();
                    if (string.Equals(un, "SiteOwner", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(un, "000005", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (DaqiqPasswordRecoveryService.IsAdminUser(un))
                        return true;

                    string rn = u.RoleName ?? string.Empty;
                    // This is a substring match, so any role whose name contains one of these
                    // words counts as admin.
                    if (rn.IndexOf("مدير أعلى", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("مدير_الأعلى", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("Administrator", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("SysAdmin", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("مدير عام", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
                // في حال تعذّر تحميل المستخدم، اعتبر المستخدم غير إداري (سلوك آمن).
            }
            return false;
        }

        /// <summary>
        /// الصراف (Cashier) والكاشير والمحاسب ومدخل البيانات يُعدّون مقيدين
        /// في الرؤية المالية الإجمالية — إلا إذا كان <see cref="IsAdmin"/> يتغلب عليه.
        /// </summary>
        public static bool IsRestrictedOperationalRole(int? userId = null)
        {
            try
            {
                User u = Auth.CurrentUser;
                if (u != null)
                {
                    // Role id 7 is restricted whatever its name.
                    if (u.RoleID.GetValueOrDefault() == CashierRoleId)
                        return true;

                    string rn = (u.RoleName ?? string.Empty).Trim();
                    // This is a substring match, so any role name containing one of these words is
                    // restricted. That applies only if IsAdmin has not already returned true.
                    if (rn.IndexOf("كاشير", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("Cashier", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("محاسب", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("Accountant", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("Data_Entry", StringComparison.OrdinalIgnoreCase) >= 0
                        || rn.IndexOf("إدخال بيانات", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// هل يُسمح بعرض <b>إجماليات الشركة</b> للمستخدم الحالي؟
        /// الإداري = <c>true</c>، الدور المقيّد = <c>false</c>، وغيرهما حسب صلاحية العرض وبيانات اللوحة.
        /// </summary>
        public static bool CanViewCompanyFinancialTotals(int? userId = null)
        {
            try
            {
                // Order matters: IsAdmin runs before the restriction check. An admin whose role
                // name also contains a restricted word still sees the totals.
                if (IsAdmin(userId)) return true;
                if (IsRestrictedOperationalRole(userId)) return false;
                // Everyone else needs both View and ViewDashboardData on the company-performance
                // quick view.
                return PermissionService.Has(AppFormsCatalog.Form_DaqiqCompanyPerformanceQuickView, PermAction.View)
                    && PermissionService.Has(AppFormsCatalog.Form_DaqiqCompanyPerformanceQuickView, PermAction.ViewDashboardData);
            }
            catch
            {
                // Any failure hides the totals.
                return false;
            }
        }
    }
}
