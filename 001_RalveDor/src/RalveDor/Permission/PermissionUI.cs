/*
 * Connects permission checks to WinForms and DevExpress controls. It hides ribbon items the user
 * may not view, blocks screens from opening, and attaches tooltips or hints that explain why an
 * action is disabled. It also gates actions behind either a direct permission or a supervisor PIN.
 * Every denial message first goes through DenialReason, so an ended session or a failed permission
 * load is reported as a technical problem rather than a screen-policy refusal. Screen titles for
 * the messages come from AppFormsCatalog, and one shared DeniedTip instance serves every control
 * passed to ExplainDisabled.
 */
using System;
using RalveDor.AppForms.UserAndLogin;
using System.Windows.Forms;

namespace RalveDor.Permission
{
    /// <summary>
    /// الجسر الموحّد بين خدمة الصلاحيات (PermissionService/Auth) و واجهة المستخدم (DevExpress).
    ///   • HideIfNoView — إخفاء عنصر قائمة إذا لا يملك المستخدم الدخول
    ///   • EnsureCanView — حارس دخول نموذج
    /// </summary>
    public static class PermissionUI
    {
        /// <summary>إخفاء عنصر قائمة/زر إذا لم يملك المستخدم صلاحية العرض.</summary>
        public static void HideIfNoView(DevExpress.XtraBars.BarItem item, string permissionKey)
        {
            // A null item is ignored silently, so callers can pass menu items that may not exist
            // on a given form.
            if (item == null) return;
            var permission = PermissionService.For(permissionKey);
            // Visibility is set in both directions, so calling this again after permissions change
            // can show an item that was hidden earlier.
            item.Visibility = permission.CanView
                ? DevExpress.XtraBars.BarItemVisibility.Always
                : DevExpress.XtraBars.BarItemVisibility.Never;
        }

        /// <summary>حارس دخول نموذج: يمنع الفتح إن لم يملك المستخدم صلاحية العرض. يعيد true إن سُمح بالفتح.</summary>
        public static bool EnsureCanView(string permissionKey, IWin32Window owner = null)
        {
            // This is the allowed path: it returns true without showing any dialog.
            if (PermissionService.For(permissionKey).CanView) return true;
            // A non-null reason means the denial comes from an ended session or a failed load.
            // That text then replaces the generic message, and the dialog gets no key hint.
            var reason = DenialReason();
            if (reason != null)
                AppForms.WpfNative.DaqiqDialogs.Warn(owner, "صلاحية المستخدم",
                    reason, null);
            else
                AppForms.WpfNative.DaqiqDialogs.Warn(owner, "صلاحية المستخدم",
                    "المستخدم ليس لديه صلاحية فتح هذه الشاشة" + ArDisplayFor(permissionKey) + "." + Environment.NewLine +
                    "راجع مسؤول النظام لمنحها من صلاحيات أدوار المستخدمين.", SupervisorHint(permissionKey));
            // Both warning branches end here, and the caller must not open the form when this
            // returns false.
            return false;
        }

        /// <summary>سبب الرفض إن كان سببه تعطّل/فشل تحميل الصلاحيات وليس سياسة الشاشة؛ خلاف ذلك null.</summary>
        private static string DenialReason()
        {
            // The ended session is checked first, so if the session ended and the load also
            // failed, only the session message is shown.
            if (!string.IsNullOrEmpty(Auth.SessionEndedReason))
                return "تعذّر تنفيذ العملية: " + Auth.SessionEndedReason + "." + Environment.NewLine +
                       "احفظ عملك وأعد تشغيل البرنامج ثم سجّل الدخول مجدداً.";
            if (PermissionService.LoadFailed)
                return "تعذّر التحقق من صلاحياتك الآن بسبب خلل تقني في التحميل." + Environment.NewLine
                       + "تأكّد من اتصال النظام بقاعدة البيانات ثم أعدّ تسجيل الدخول، فإن استمرّت المشكلة فراجع مسؤول النظام." + Environment.NewLine
                       + "ملاحظة: هذا ليس رفضاً من سياسة الشاشة لأن الصلاحيات لم تُحمَّل أصلاً.";
            // Null tells callers that the denial is a real policy refusal, so they build their own
            // action-specific message.
            return null;
        }

        /// <summary>يثبّت رسالة توضيحية على عنصر معطّل: لماذا تعطّل وكيف يُفعَّل.</summary>
        public static void ExplainDisabled(System.Windows.Forms.Control control, string formKey, PermAction action)
        {
            if (control == null) return;
            // All controls share one ToolTip, and calling this again for the same control replaces
            // its text.
            DeniedTip.SetToolTip(control, BuildExplanation(formKey, action));
        }

        /// <summary>نسخة لعناصر شريط الأدوات/القوائم DevExpress.</summary>
        public static void ExplainDisabled(DevExpress.XtraBars.BarItem item, string formKey, PermAction action)
        {
            if (item == null) return;
            // SuperTip is cleared before Hint is set, so the item is left with only the plain-text
            // explanation.
            item.SuperTip = null;
            item.Hint = BuildExplanation(formKey, action);
        }

        /// <summary>
        /// This keeps the same precedence as EnsureCanView: a technical reason wins. Otherwise the
        /// text names the action verb from ArOfAction and, when the catalog has a title, the screen
        /// title.
        /// </summary>
        private static string BuildExplanation(string formKey, PermAction action)
        {
            var reason = DenialReason();
            if (reason != null) return reason;
            return "ليس لديك صلاحية " + ArOfAction(action) + " هذه الشاشة" + ArDisplayFor(formKey) + "." + Environment.NewLine +
                   "راجع مسؤول النظام لمنحها من صلاحيات أدوار المستخدمين.";
        }

        private static string ArOfAction(PermAction a)
        {
            // Each listed action maps to an Arabic verb phrase. Any other enum value falls to the
            // generic default phrase, so the message stays readable.
            switch (a)
            {
                case PermAction.View: return "عرض";
                case PermAction.Add: return "إضافة";
                case PermAction.Edit: return "تعديل";
                case PermAction.Delete: return "حذف";
                case PermAction.Print: return "طباعة";
                case PermAction.Reprint: return "إعادة الطباعة";
                case PermAction.Export: return "تصدير";
                case PermAction.Approve: return "اعتماد";
                case PermAction.ClosePeriod: return "إقفال فترة";
                case PermAction.Navigate: return "التنقّل بين الفواتير";
                case PermAction.ChangeCashAccount: return "تغيير صندوق الدفع";
                case PermAction.ChangePrice: return "تغيير السعر";
                case PermAction.Post: return "ترحيل قيد";
                case PermAction.Unpost: return "إلغاء ترحيل";
                case PermAction.Void: return "إلغاء";
                case PermAction.ViewCost: return "عرض التكلفة";
                case PermAction.ViewProfit: return "عرض هامش الربح";
                case PermAction.ViewDashboardData: return "عرض بيانات لوحة التحكم";
                case PermAction.UseForeignCurrency: return "استخدام عملة أجنبية";
                case PermAction.OverrideExchangeRate: return "تغيير سعر الصرف";
                default: return "استخدام هذا الإجراء";
            }
        }

        /// <summary>
        /// The returned text carries its own surrounding spaces so it fits between words. A blank
        /// key, a missing entry or an empty title all yield a single space.
        /// </summary>
        private static string ArDisplayFor(string formKey)
        {
            if (string.IsNullOrWhiteSpace(formKey)) return " ";
            string title = null;
            // Any exception from the catalog lookup is swallowed, because the title only decorates
            // the message and must not stop the warning from showing.
            try { if (AppFormsCatalog.TryGet(formKey, out PermissionCatalogEntry e) && e != null) title = e.Title; }
            catch (Exception) { /* سند بصري فقط */ }
            if (!string.IsNullOrWhiteSpace(title)) return " لشاشة «" + title + "» ";
            return " ";
        }

        private static string SupervisorHint(string formKey)
        {
            // The key is trimmed, so "  Sales " is shown after the label as "Sales".
            if (!string.IsNullOrWhiteSpace(formKey))
                return "المفتاح: " + formKey.Trim();
            // Null leaves the warning dialog without the extra detail line.
            return null;
        }

        /// <summary>يطبّق الإخفاء على أزرار القائمة بناءً على tag المفتاح.</summary>
        public static void ApplyMenuPermissions(DevExpress.XtraBars.Ribbon.RibbonControl ribbon)
        {
            if (ribbon == null) return;

            // Only BarButtonItem entries whose Tag is a non-blank string are touched. Untagged
            // buttons and other item types keep their current visibility.
            foreach (object item in ribbon.Items)
            {
                if (item is DevExpress.XtraBars.BarButtonItem b && b.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
                {
                    HideIfNoView(b, tag);
                }
            }
        }

        /// <summary>يتحقق ممّا إذا كان المستخدم يملك صلاحية عرض شاشة بعينها — يُستدعى قبل الفتح من القائمة.</summary>
        public static bool CheckUserPermission(string permissionKey) =>
            !string.IsNullOrWhiteSpace(permissionKey) && PermissionService.For(permissionKey).CanView;

        /// <summary>
        /// يطبّق Navigate على عناصر التنقّل عبر Auth.Require.
        /// </summary>
        public static void ApplyNavigation(System.Windows.Forms.Control[] navButtons, string formKey, bool hide = false)
        {
            // A null array is treated as empty. Each control is handed to Auth.Require with
            // Navigate, and hide defaults to false here, while ApplyCashAccount defaults to true.
            foreach (var c in navButtons ?? System.Array.Empty<System.Windows.Forms.Control>())
                Auth.Require(c, formKey, PermAction.Navigate, hide);
        }

        /// <summary>يطبق ChangeCashAccount لحقل اختيار الصندوق — يلف حقل الصندوق عبر Auth.Require.</summary>
        public static void ApplyCashAccount(System.Windows.Forms.Control accountEditor, string formKey, bool hide = true)
            => Auth.Require(accountEditor, formKey, PermAction.ChangeCashAccount, hide);

        /// <summary>
        /// موافقة مشروطة (direct-or-supervisor): تعيد true إن توفّرت الصلاحية المباشرة أو كان PIN المشرف مسموحاً.
        /// directPermission: يتحقق من الصلاحية المباشرة؛ supervisorRequired: يتحقق مِن إمكانية تمرير المشرف.
        /// </summary>
        public static bool HasDirectOrSupervisor(PermissionRecord permission,
                                                 System.Func<PermissionRecord, bool> directPermission,
                                                 System.Func<PermissionRecord, bool> supervisorRequired)
        {
            // A null record means no access, and neither predicate is called.
            if (permission == null) return false;
            // The supervisor predicate is evaluated only when the direct check is missing or
            // fails. This method never prompts for a PIN; it only reports whether one path is
            // open.
            if (directPermission != null && directPermission(permission)) return true;
            return supervisorRequired != null && supervisorRequired(permission);
        }

        /// <summary>
        /// تنفيذ ما بعد الموافقة يمر عبر هذا الموحِّد دائماً.
        /// يطلب PIN المشرف فقط إن كانت الصلاحية المباشرة مفقودة.
        /// </summary>
        public static bool EnsureAllowed(PermissionRecord permission,
                                         System.Func<PermissionRecord, bool> directPermission,
                                         System.Func<PermissionRecord, bool> supervisorRequired,
                                         string denyMessage,
                                         string supervisorActionText,
                                         System.Windows.Forms.IWin32Window owner = null,
                                         System.Action<string> denyAction = null)
        {
            // Unlike HasDirectOrSupervisor, a null record here also shows a denial message before
            // returning false.
            if (permission == null)
            {
                DenyNow(denyMessage, owner, denyAction);
                return false;
            }
            if (directPermission != null && directPermission(permission))
                return true;
            if (supervisorRequired != null && supervisorRequired(permission))
            {
                // The result is whatever the PIN prompt returns. This method shows no denial
                // message of its own when the PIN is refused.
                return AppForms.UserAndLogin.FrmSupervisorPin.Require(supervisorActionText, owner);
            }
            // This is reached when both predicates are null or return false.
            DenyNow(denyMessage, owner, denyAction);
            return false;
        }

        private static void DenyNow(string denyMessage, System.Windows.Forms.IWin32Window owner, System.Action<string> denyAction)
        {
            // A technical reason overrides denyMessage. For example, with a null denyMessage and
            // no technical reason, the text is the default sentence, a newline, then the line
            // asking for the administrator.
            var reason = DenialReason() ?? ((denyMessage ?? "هذه العملية تتطلب صلاحية بذلك.") + Environment.NewLine + "راجع مسؤول النظام لمنحها.");
            // A supplied denyAction receives the reason text instead of a dialog, letting the
            // caller display it its own way.
            if (denyAction != null) denyAction(reason);
            else AppForms.WpfNative.DaqiqDialogs.Warn(owner, "صلاحية المستخدم", reason, null);
        }

        /// <summary>
        /// This static instance is created once per process and shared by every control. The tip
        /// appears 300 ms after hover and stays up for 12 seconds.
        /// </summary>
        private static readonly System.Windows.Forms.ToolTip DeniedTip = new System.Windows.Forms.ToolTip
        {
            IsBalloon = false,
            AutoPopDelay = 12000,
            InitialDelay = 300,
            ReshowDelay = 200
        };
    }
}
