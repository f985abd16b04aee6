using System;
using RalveDor.Permission;

namespace RalveDor
{
    /// <summary>
    /// سياسة حفظ قيود اليومية كمسودة (Maker-Checker) مع اعتماد لاحق.
    /// - إضافة قيد جديد: Maker فقط بصلاحية <see cref="PermissionRecord.CanAdd"/>.
    /// - تعديل قيد مؤقت لم يعتمد: نفس المستخدم مع
    ///   <see cref="PermissionRecord.CanEdit"/> وحالة القيد مؤقتة.
    /// - تعديل قيد مرحل أو مُعتمد: checker فقط بصلاحية
    ///   <see cref="PermissionRecord.CanPost"/>.
    /// </summary>
    public static class ManualJournalDraftPolicy
    {
        /// <summary>نموذج الصلاحيات لشاشة الإدخال السريع.</summary>
        public const string PermissionFormName = "FrmRegsAddQuick";

        /// <summary>نموذج الصلاحيات لشاشة قيود الشجرة.</summary>
        public const string TreeJournalPermissionFormName = "FrmTreeSheetJournalWpfHost";
        /// <summary>تسمية الزر القياسي سواء في الشاشة الرئيسية أو شاشة الإدخال السريع.</summary>
        public const string ButtonCaption = "حفظ كمسودة";
        /// <summary>اختصار لوحة المفاتيح.</summary>
        public const string ShortcutText = "Ctrl+Shift+S";

        /// <summary>مفتاح إعدادات: هل يتطلب قيود غير المُرحّلين الموافقة من ذوي الصلاحية؟</summary>
        public const string RequireApprovalSettingKey = "Journal.RequireApprovalForNonPosters";

        /// <summary>نص الزر مع الاختصار للاستخدام في كل شاشة إدخال.</summary>
        public static string ButtonCaptionWithShortcut => $"{ButtonCaption} ({ShortcutText})";

        /// <summary>حدود الحفظ كمسودة من خلال الصلاحيات: إضافة أو تعديل كاف.</summary>
        public static bool CanSaveDraft(PermissionRecord pr)
        {
            // A null record means no rights. Add or edit alone is sufficient.
            return pr != null && (pr.CanAdd || pr.CanEdit);
        }

        /// <summary>
        /// يفحص إن كان المستخدم الحالي يمتلك صلاحية الحفظ كمسودة عموماً.
        /// </summary>
        public static bool CurrentUserCanSaveDraft()
        {
            try
            {
                // Either screen's permission form is enough. If the first lookup throws, the
                // second is not tried and the result is false.
                return CanSaveDraft(PermissionService.For(PermissionFormName))
                    || CanSaveDraft(PermissionService.For(TreeJournalPermissionFormName));
            }
            catch (Exception ex)
            {
                // A permission lookup failure is treated as "no draft rights".
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Accounting, "ManualJournalDraftPolicy.CurrentUserCanSaveDraft",
                    null, "تعذر التحقق من صلاحية الحفظ كمسودة.", "PermissionService.For", null, null, null, Models.DaqiqErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// سبب منع الحفظ كمسودة، أو null إذا السماح ممنوح.
        /// </summary>
        public static string GetDraftSaveBlockReason(PermissionRecord pr, bool isUpdate, string currentStatus)
        {
            // A new entry needs only CanAdd. An update needs CanEdit and a temporary current
            // status.
            if (!isUpdate)
            {
                if (pr == null || !pr.CanAdd)
                    return "ليس لديك صلاحية إضافة القيود (إدخال جديد). لا يمكن حفظ القيد كمسودة.";
                return null;
            }

            if (pr == null || !pr.CanEdit)
                return "ليس لديك صلاحية تعديل القيود. لا يمكن حفظ القيد كمسودة.";

            if (!Regs.IsTemporaryStatus(currentStatus))
                return "القيد مُرحّل أو مُعتمد (" + Regs.DescribeStatus(currentStatus)
                    + "). لا يمكن حفظه كمسودة مؤقتة." + Environment.NewLine
                    + "تغيير حالة قيد مُعتمد يتطلب صلاحية الترحيل ثم يمر بدورة الموافقة الإلزامية المعتمدة.";

            return null;
        }

        /// <summary>سبب منع التعديل لقيد موجود، أو null إذا السماح ممنوح.</summary>
        public static string GetModifyExistingBlockReason(PermissionRecord pr, string status, int entryUserId, int currentUserId)
        {
            // CanPost overrides every other check, for any status and any owner.
            if (pr != null && pr.CanPost)
                return null;

            if (IsOwnDraft(status, entryUserId, currentUserId))
                return null;

            if (Regs.IsTemporaryStatus(status))
                return "هذا القيد مسودة تعود إلى مستخدم آخر." + Environment.NewLine
                     + "لتعديلها بنفسك يلزم إبطال الحالة الحالية أو استخدام مسار NeedApproval المعتمد.";

            return "هذا القيد مُرحّل ولا يمكن تعديله بواسطة مقيد عادي.\r\n"
                 + "المطلوب كاتب لديه صلاحية الترحيل للتعديل المباشر، أو استخدام مسار NeedApproval المعتمد ليمر بدورة الاعتماد.";
        }

        /// <summary>يضمن السماح بتعديل قيد موجود.</summary>
        public static bool CanModifyExisting(PermissionRecord pr, string status, int entryUserId, int currentUserId)
        {
            // This is true exactly when no block reason is produced.
            return GetModifyExistingBlockReason(pr, status, entryUserId, currentUserId) == null;
        }

        /// <summary>هل القيد مسودة يملكها المستخدم الحالي (نفس المستخدم صاحب الرقم)؟</summary>
        public static bool IsOwnDraft(string status, int entryUserId, int currentUserId)
        {
            // The owner id must be positive, so an entry with id 0 or below is never anyone's own
            // draft, even when the current id is also 0.
            return Regs.IsTemporaryStatus(status) && entryUserId > 0 && entryUserId == currentUserId;
        }

        /// <summary>معرّف المستخدم الحالي لتنسيق المسودات بين الشاشات.</summary>
        public static int CurrentUserId => App.AppSettings2.Default.CurrentUserID;

        /// <summary>
        /// يرمي استثناءً موجهاً للمستخدم إذا لم يُسمح بحفظ القيد كمسودة.
        /// </summary>
        public static void EnsureCanSaveDraft(PermissionRecord pr, bool isUpdate, string currentStatus)
        {
            // The exception is marked user-facing so the Arabic reason is shown to the user as
            // written.
            var reason = GetDraftSaveBlockReason(pr, isUpdate, currentStatus);
            if (reason != null)
                throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(reason));
        }

        public static bool IsMakerCheckerRequiredForNonPosters()
        {
            try
            {
                // Approval is off only for "0" or "false" (any case, after trimming). Blank, any
                // other text, or a read failure keeps it required.
                string configuredValue = Models.DaqiqSettingsService.GetString(RequireApprovalSettingKey,
                    // Default is enabled: non-posters without Posting are drafts until
                    // a Posting-permitted approver completes approval.
                    PermissionService.RequireApprovalForNonPostersDefault);
                if (string.IsNullOrWhiteSpace(configuredValue))
                    return true;

                var trimmed = configuredValue.Trim();
                return !(
                        trimmed == "0"
                        // Case-insensitive bool value.
                        || string.Equals(trimmed, bool.FalseString, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return true;
            }
        }


        public static string ResolveStatusForSave(
            string currentStatus,
            bool isUpdate,
            bool canPost,
            bool saveAsDraft)
        {
            // A null status is treated as blank.
            var status = (currentStatus ?? string.Empty).Trim();

            // A draft request always wins, even for users with canPost. Only an update of a
            // non-temporary entry is refused.
            if (saveAsDraft)
            {
                if (isUpdate && !Regs.IsTemporaryStatus(status))
                    throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "القيد مُرحّل أو مُعتمد (" + Regs.DescribeStatus(status) + "). لا يمكن حفظه "
                        + "كمسودة مؤقتة." + Environment.NewLine
                        + "تغيير حالة قيد مُعتمد يتطلب صلاحية الترحيل ثم يمر بدورة الموافقة الإلزامية المعتمدة."));
                return Regs.StatusTemporary;
            }

            // Example: canPost false with the setting "0" gives true, so a non-poster's save is
            // posted directly.
            bool allowAsPosted = canPost || !IsMakerCheckerRequiredForNonPosters();

            if (!isUpdate)
            {
                if (!allowAsPosted)
                    return Regs.StatusTemporary;

                return Regs.StatusPosted;
            }

            if (Regs.IsTemporaryStatus(status))
            {
                if (!allowAsPosted)
                    return Regs.StatusTemporary;

                return Regs.StatusPosted;
            }

            if (string.IsNullOrWhiteSpace(status))
            {
                // Keep a blank-status record temporary for non-posters so they
                // cannot accidentally promote it.
                if (!allowAsPosted)
                    return Regs.StatusTemporary;

                return Regs.StatusPosted;
            }

            // For non-posters, the default status is kept as is rather than dropped to temporary.
            // Posters promote it to posted.
            if (string.Equals(status, Regs.StatusLegacyNormal, StringComparison.OrdinalIgnoreCase))
            {
                if (!allowAsPosted)
                    return Regs.StatusLegacyNormal;
                return Regs.StatusPosted;
            }

            // Any other status, such as posted or approved, comes back unchanged, even for
            // posters.
            return status;
        }

        /// <summary>رسالة تأكيد بسيطة عرض النجاح في شريط الحالة.</summary>
        public static string DescribeDraftSaved(string regCode, bool wasInsert)
        {
            // A null code gives an empty code in the message.
            return (wasInsert ? "تم إضافة قيد جديد " : "تم حفظ تعديلات القيد ")
                   + (regCode ?? string.Empty) + " كمسودة مؤقتة.";
        }
    }
}
