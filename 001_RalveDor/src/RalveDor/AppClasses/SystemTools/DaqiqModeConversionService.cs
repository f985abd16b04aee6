/*
 * Gates and carries out a switch of the working mode. The request and preview classes carry the
 * user's input and an impact summary, and the static service checks them in a fixed order before
 * anything changes. Run refuses when the preview has blockers, then re-authenticates the acting
 * user, checks the reason length and the exact confirmation word, and validates the effective date
 * against the fiscal year and the posting lock. Only after that does it take a backup and run the
 * caller's transition delegate plus the audit entry inside one database transaction, sharing state
 * through a context object. Finally it clears the mode guard cache and calls an optional
 * post-commit callback.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// طلب تحويل وضع العمل الرسمي: تاريخ التحويل، السبب، إعادة المصادقة والتأكيد الحرفي.
    /// </summary>
    public sealed class DaqiqModeConversionRequest
    {
        /// <summary>
        /// Apart from the execute delegate, this is the only input Run requires, and it is also
        /// passed to the audit log as the entity key.
        /// </summary>
        public string ModeKey { get; set; }
        /// <summary>
        /// Optional display title. When it is blank, Run uses ModeKey instead, and the resulting
        /// title appears in every user message and in the audit details.
        /// </summary>
        public string TitleAr { get; set; }
        /// <summary>تاريخ التحويل — يجب أن يكون من بداية دورة مالية لم تُستخدم بعد.</summary>
        public DateTime EffectiveFrom { get; set; }
        /// <summary>سبب التحويل الموثَّق (إلزامي، 20 حرفاً على الأقل).</summary>
        public string Reason { get; set; }
        /// <summary>كلمة مرور الصاحب الحالي — إعادة مصادقة صريحة قبل التنفيذ.</summary>
        public string CurrentUserPassword { get; set; }
        /// <summary>كتابة حرفية «أوافق» كإقرار واضح بالقبول.</summary>
        public string ConfirmationText { get; set; }
        /// <summary>
        /// VerifyStepUp uses this only as a fallback when there is no current user id, while Run
        /// always writes it as the user on the audit entry.
        /// </summary>
        public int UserId { get; set; }
        /// <summary>حدث التدقيق إن اختلف عن الحدث العام للتحويل.</summary>
        public string AuditActionCode { get; set; }
        /// <summary>ملاحظة إفصاح اختيارية تُلحق برسالة نتيجة التحويل.</summary>
        public string DisclosureNoteAr { get; set; }
    }

    /// <summary>
    /// Impact summary that a caller builds before the conversion; Run reads only its Blockers,
    /// through CanProceed.
    /// </summary>
    public sealed class DaqiqModeConversionPreview
    {
        public string ModeKey { get; set; }
        public string TitleAr { get; set; }
        /// <summary>
        /// BuildText shows this only when it is greater than zero.
        /// </summary>
        public long AffectedDocuments { get; set; }
        /// <summary>
        /// A null value suppresses the adjustment line in BuildText.
        /// </summary>
        public decimal? ExpectedAdjustment { get; set; }
        public DateTime SuggestedEffectiveFrom { get; set; }
        /// <summary>
        /// Both lists are get-only and created up front, so callers add to them and they are never
        /// null.
        /// </summary>
        public System.Collections.Generic.List<string> ImpactLines { get; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Blockers { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// An empty Blockers list means proceed, and Run refuses any non-null preview that has at
        /// least one blocker.
        /// </summary>
        public bool CanProceed => Blockers.Count == 0;

        /// <summary>
        /// Builds a multi-line summary in this order: a target line, one bullet per impact line,
        /// the optional counts, the suggested date, and a blockers section only when there are
        /// blockers.
        /// </summary>
        public string BuildText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("إلى: " + (TitleAr ?? ModeKey));
            foreach (string line in ImpactLines)
                sb.AppendLine("• " + line);
            if (AffectedDocuments > 0)
                sb.AppendLine("عدد الوثائق المتأثرة: " + AffectedDocuments.ToString("N0", CultureInfo.InvariantCulture));
            if (ExpectedAdjustment.HasValue)
                sb.AppendLine("قيمة التسوية المتوقعة: " + ExpectedAdjustment.Value.ToString("N2", CultureInfo.InvariantCulture));
            sb.AppendLine("تاريخ التحويل المقترح: " + SuggestedEffectiveFrom.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            if (Blockers.Count > 0)
            {
                sb.AppendLine("عوائق تمنع التحويل:");
                foreach (string blocker in Blockers)
                    sb.AppendLine("• " + blocker);
            }
            // TrimEnd removes the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>ما يُمرَّر لكود الانتقال داخل المعاملة.</summary>
    public sealed class DaqiqModeConversionContext
    {
        /// <summary>
        /// Run assigns Connection and Transaction inside the transaction callback, so they are
        /// valid only while the execute delegate runs. The delegate must use them so that its
        /// writes commit or fail together with the audit entry.
        /// </summary>
        public MySqlConnection Connection { get; internal set; }
        public MySqlTransaction Transaction { get; internal set; }
        public DaqiqModeConversionRequest Request { get; internal set; }
        /// <summary>
        /// TryValidateEffectiveFrom has already normalized this value to midnight.
        /// </summary>
        public DateTime EffectiveFrom { get; internal set; }
        /// <summary>
        /// Id of the fiscal year that contains EffectiveFrom, as found during validation.
        /// </summary>
        public int FiscalYearId { get; internal set; }
        public DaqiqBackupResult Backup { get; internal set; }
        /// <summary>رأس القيد التعديلي الذي يُنشئه الكود بنفس المعاملة إن وُجدت فروقات.</summary>
        public int? AdjustmentRegHeadId { get; set; }
        /// <summary>ملاحظات يدوّنها الكود في سجل التدقيق ورسالة النتيجة.</summary>
        public System.Collections.Generic.List<string> ExecutionNotes { get; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// When a failure happens after the backup was taken, Run still fills in the backup fields,
    /// whereas Fail leaves them empty for failures before that point.
    /// </summary>
    public sealed class DaqiqModeConversionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string BackupFilePath { get; set; }
        public string BackupSha256 { get; set; }
        public decimal BackupSizeMB { get; set; }
        public DateTime? EffectiveFrom { get; set; }
        public int? AdjustmentRegHeadId { get; set; }

        public static DaqiqModeConversionResult Fail(string message)
        {
            return new DaqiqModeConversionResult { Success = false, Message = message };
        }
    }

    /// <summary>خدمة نقل آمنة بين مسارات العمل المدعومة.</summary>
    public static class DaqiqModeConversionService
    {
        /// <summary>
        /// Key of the permission record that CanCurrentUserConvert consults for users who are not
        /// the owner.
        /// </summary>
        public const string PermissionKey = "FrmModeConversion";
        /// <summary>نص التأكيد الحرفي المطلوب.</summary>
        public const string ConfirmWord = "أوافق";
        /// <summary>الحد الأدنى لطول سبب التحويل.</summary>
        public const int MinReasonLength = 20;
        /// <summary>رمز حدث التدقيق الافتراضي لتنفيذ التحويل.</summary>
        public const string AuditActionConversionExecuted = "MODE_CONVERSION_EXECUTED";
        /// <summary>
        /// Role id that IsCurrentUserOwner treats as the owner.
        /// </summary>
        private const int OwnerRoleId = 1;

        /// <summary>الصاحب = دور المستخدم الحالي الرقم 1.</summary>
        public static bool IsCurrentUserOwner()
        {
            // The role is taken from the logged-in user. If there is no user, or its role id is
            // zero or less, the role held by PermissionService is used instead.
            int roleId = Auth.CurrentUser?.RoleID ?? 0;
            if (roleId <= 0) roleId = PermissionService.CurrentRoleId;
            return roleId == OwnerRoleId;
        }

        /// <summary>التنفيذ مسموح للصاحب أو لمستخدم منحه صلاحية التحويل مع الاعتماد.</summary>
        public static bool CanCurrentUserConvert()
        {
            // Owners pass without any permission record, while everyone else needs the approve
            // flag on the FrmModeConversion record.
            if (IsCurrentUserOwner()) return true;
            var record = PermissionService.For(PermissionKey);
            return record != null && record.CanApprove;
        }

        /// <summary>
        /// إعادة مصادقة صريحة بكلمة المرور مع تقييد المحاولات الفاشلة.
        /// </summary>
        public static string VerifyStepUp(int userId, string password)
        {
            // Permission is checked before the password, so a user without permission gets no
            // password feedback and no attempt is counted.
            if (!CanCurrentUserConvert())
                return "صلاحية تنفيذ تحويل وضع العمل محجوبة لهذا المستخدم.";
            if (string.IsNullOrEmpty(password))
                return "يجب إدخال كلمة مرور الصاحب الحالي لإتمام التحويل.";

            // The password is checked against the logged-in user; the userId argument is used only
            // when no current user id is available.
            int actingUserId = Auth.CurrentUser?.UserID ?? 0;
            if (actingUserId <= 0) actingUserId = userId;
            if (actingUserId <= 0)
                return "تعذّر تحديد هوية مستخدم صالح للتحقق من التحويل.";

            string identity = null;
            bool matches;
            int failures;
            try
            {
                User user = new User();
                user.GetUserDataById(actingUserId);
                // The throttle identity is the trimmed user name, or "user:" plus the id when the
                // name is blank. For example, id 7 with no name is counted under user:7.
                identity = string.IsNullOrWhiteSpace(user.UserName) ? "user:" + actingUserId.ToString(CultureInfo.InvariantCulture) : user.UserName.Trim();
                // A locked identity is refused before its password is checked, so attempts made
                // during the lock are never verified.
                if (DaqiqLoginThrottle.IsLocked(identity, out int remaining))
                {
                    return DaqiqLoginThrottle.LockedMessage(remaining, Localization2.UiStrings.UG());
                }
                // An inactive user fails even with the correct password and falls through to the
                // failure counting below.
                matches = user.IsActive && user.VerifyPassword(password);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security,
                    "DaqiqModeConversionService.VerifyStepUp", null, ".cs",
                    "فشل التحقق من كلمة المرور", null, null, null, DaqiqErrorSeverity.Error);
                return "تعذّر التحقق من كلمة المرور حالياً، حاول مرة أخرى.";
            }

            if (matches)
            {
                // A success resets the throttle for this identity, and returning null signals that
                // the user is verified.
                DaqiqLoginThrottle.RegisterSuccess(identity);
                return null;
            }

            // The failure is counted before the system record is written so the record can show
            // the running count. nowLocked reports whether this attempt triggered the lock.
            failures = DaqiqLoginThrottle.RegisterFailure(identity, out bool nowLocked);
            try
            {
                // Writes a warning record with the machine name, the user id and the attempt count
                // shown over 5, for example "Attempts=3/5".
                new SystemRecord().Insert(Localization2.UiStrings.cgo(), Localization2.UiStrings.EjK() + Environment.MachineName + Localization2.UiStrings.kNX() + actingUserId.ToString(CultureInfo.InvariantCulture) + "; Attempts=" + failures.ToString(CultureInfo.InvariantCulture) + "/" + 5.ToString(CultureInfo.InvariantCulture), SystemRecord.RecordLevel.Warning, "فشل محاولة تحقق وضع العمل", "FrmModeConversion", actingUserId.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                // سجل الحدث ليس شرطاً لرفض المصادقة.
            }

            // The message differs only by whether this failure caused the lock.
            if (!nowLocked)
                return "كلمة المرور غير صحيحة أو الحساب غير فعال.";
            return "تجاوزت الحد المسموح من محاولات تحويل وضع العمل. " + DaqiqLoginThrottle.LockedNowMessage(Localization2.UiStrings.UG());
        }

        /// <summary>اليوم الأول من الشهر الحالي.</summary>
        public static DateTime SuggestEffectiveFrom()
        {
            // On 17/05, for example, this returns 01/05 of the same year, which passes the
            // first-of-month rule in TryValidateEffectiveFrom.
            DateTime today = DateTime.Today;
            return new DateTime(today.Year, today.Month, 1);
        }

        /// <summary>تحقق تفصيلي من التاريخ الفعّال: غير مستقبلي، ضمن سنة مالية غير مقفلة ولم تُستخدم بعد، من بداية دورة، ولا يقع ضمن فترة مقفلة.</summary>
        public static bool TryValidateEffectiveFrom(DateTime date, out DateTime normalized, out int fiscalYearId, out string error)
        {
            // Dropping the time of day makes every later comparison (with today, the fiscal year
            // dates and the lock date) date-only. The outputs are reset first, so every failure
            // returns fiscalYearId 0.
            normalized = date.Date;
            fiscalYearId = 0;
            error = null;
            string dateText = normalized.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            // The checks run in this order: future date, fiscal year lookup, closed year, used
            // year, cycle start and posting lock. The first one that fails sets the error.
            if (normalized > DateTime.Today)
            {
                error = "تاريخ التحويل " + dateText + " لا يمكن أن يكون مستقبلياً على تاريخ التشغيل.";
                return false;
            }

            DataTable table;
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // Selects the fiscal year whose range contains the date; if ranges overlap,
                    // the one with the highest id is used.
                    table = db.GetData(@"
SELECT FiscalYearID, FiscalYearTitle, StartDate, EndDate, IsClosed, RegisterCount
FROM fiscalyear
WHERE StartDate <= @d AND EndDate >= @d
ORDER BY FiscalYearID DESC
LIMIT 1;",
                        new MySqlParameter("@d", MySqlDbType.Date) { Value = normalized });
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database,
                    "DaqiqModeConversionService.TryValidateEffectiveFrom", null, ".cs",
                    "فشل قراءة بيانات السنة المالية", null, null, null, DaqiqErrorSeverity.Error);
                error = "تعذّر قراءة السنة المالية لتاريخ التحويل؛ لا يمكن بدء التحويل.";
                return false;
            }

            // A missing fiscal year is reported separately from a query failure, so the user knows
            // to define the year.
            if (table == null || table.Rows.Count == 0)
            {
                error = "التاريخ " + dateText + " لا يدخل ضمن أي سنة مالية معرّفة؛ أضف السنة المالية والنظام الضريبي أولاً.";
                return false;
            }

            DataRow row = table.Rows[0];
            string fyTitle = Convert.ToString(row["FiscalYearTitle"], CultureInfo.InvariantCulture);
            DateTime fyStart = Convert.ToDateTime(row["StartDate"], CultureInfo.InvariantCulture).Date;
            if (Convert.ToInt32(row["IsClosed"], CultureInfo.InvariantCulture) != 0)
            {
                error = "تاريخ التحويل " + dateText + " يقع ضمن سنة مالية مقفلة (" + fyTitle + "). يجب أن يكون بداية سنة لم تُحوّل فيها الأرصدة أو الإيرادات بعد.";
                return false;
            }
            // Any nonzero RegisterCount rejects the year, so a conversion is allowed only into a
            // year that has no registers counted.
            if (Convert.ToInt32(row["RegisterCount"], CultureInfo.InvariantCulture) != 0)
            {
                error = "السنة المالية \"" + fyTitle + "\" ليست جديدة؛ التحويل في منتصفها أو بعد ترحيل قيود يهدد تقارير القوائم والقائمة المعتمدة.";
                return false;
            }
            // Accepts the first day of any month or the fiscal year's start date. For example,
            // 15/03 is rejected with 01/03 suggested, while 15/07 passes when the fiscal year
            // starts on 15/07.
            if (normalized.Day != 1 && normalized != fyStart)
            {
                DateTime suggestion = new DateTime(normalized.Year, normalized.Month, 1);
                error = "يجب أن يكون تاريخ التحويل بداية دورة مالية كاملة؛ اختر " + suggestion.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " أو بداية السنة كاملة.";
                return false;
            }

            // Dates on or before the lock date are rejected, and when there is no lock date the
            // check is skipped.
            DateTime? lockDate = DaqiqPostingLockService.GetLockDate(null);
            if (lockDate.HasValue && normalized <= lockDate.Value.Date)
            {
                error = "تاريخ التحويل " + dateText + " يقع ضمن فترة مقفلة حتى " + lockDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ".";
                return false;
            }

            // fiscalYearId is set only once every check has passed.
            fiscalYearId = Convert.ToInt32(row["FiscalYearID"], CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>نسخة احتياطية عبر سياسة النسخ القائمة.</summary>
        public static DaqiqBackupResult BackupNow(string purposeAr, out string error)
        {
            error = null;
            try
            {
                // The backup is always requested with the BeforeRepair reason; purposeAr appears
                // only in the error text.
                DaqiqBackupResult result = new DaqiqBackupPolicyService().CreateBackup(DaqiqBackupReason.BeforeRepair);
                // A null result and an unsuccessful result are both treated as failure, and the
                // null return value is what Run checks.
                if (result == null || !result.Success)
                {
                    error = "تعذّر إنشاء نسخة احتياطية " + purposeAr + ": " + (result?.Details ?? string.Empty);
                    DaqiqErrorHandling.LogError(error, DaqiqErrorCategory.Database, "DaqiqModeConversionService.BackupNow", null, ".cs", "بيانات النسخة الاحتياطية");
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                // An exception is turned into a user-friendly message here rather than being
                // logged by this method.
                error = "تعذّر إنشاء نسخة احتياطية " + purposeAr + ": " + DaqiqErrorHandling.ToUserFriendlyMessage(ex, "تعذّر إنشاء النسخة الاحتياطية.", DaqiqErrorCategory.Database);
                return null;
            }
        }

        /// <summary>
        /// التنفيذ: تحقق (معاينة/مصادقة/سبب/تأكيد «أوافق»/تاريخ) → نسخة احتياطية → تنفيذ ذري للانتقال
        /// مع التدقيق داخل معاملة واحدة → تفريغ ذاكرة الحراسة.
        /// إن فشلت أي خطوة قبل النسخة لا يتغير الوضع، وبعد النسخة تبقى النسخة الاحتياطية موجودة حتى عند الفشل.
        /// </summary>
        public static DaqiqModeConversionResult Run(DaqiqModeConversionRequest request, DaqiqModeConversionPreview preview, Action<DaqiqModeConversionContext> execute, Action afterCommit = null)
        {
            // A missing request, mode key or delegate fails at once, before any check or backup.
            if (request == null || string.IsNullOrWhiteSpace(request.ModeKey) || execute == null)
            {
                return DaqiqModeConversionResult.Fail("بيانات التحويل غير مكتملة؛ لا يمكن المتابعة.");
            }
            string title = string.IsNullOrWhiteSpace(request.TitleAr) ? request.ModeKey : request.TitleAr.Trim();

            // A null preview skips the blocker check entirely.
            if (preview != null && !preview.CanProceed)
            {
                return DaqiqModeConversionResult.Fail("لا يمكن متابعة التحويل إلى " + title + " لوجود عوائق واضحة:" + Environment.NewLine +
                    string.Join(Environment.NewLine, preview.Blockers.Select(blocker => "• " + blocker)) + Environment.NewLine +
                    "عالج العوائق السابقة ثم أعد المحاولة؛ لن يتغير الوضع الحالي.");
            }

            // Re-authentication runs before the reason and confirmation checks, so a wrong
            // password is counted even when those inputs are also invalid.
            string verifyError = VerifyStepUp(request.UserId, request.CurrentUserPassword);
            if (verifyError != null)
            {
                return DaqiqModeConversionResult.Fail(verifyError);
            }

            // Length is measured after trimming, so 19 characters padded with spaces are still
            // rejected.
            string reason = (request.Reason ?? string.Empty).Trim();
            if (reason.Length < MinReasonLength)
            {
                return DaqiqModeConversionResult.Fail("سبب التحويل إلى " + title + " مطلوب ويجب ألا يقل عن " + MinReasonLength.ToString() + " حرفاً لضمان توثيق هادف؛ لن يتغير الوضع الحالي.");
            }
            // After trimming, the text must equal ConfirmWord exactly under ordinal comparison,
            // with no case or culture folding.
            if (!string.Equals((request.ConfirmationText ?? string.Empty).Trim(), ConfirmWord, StringComparison.Ordinal))
            {
                return DaqiqModeConversionResult.Fail("اكتب كلمة «" + ConfirmWord + "» تماماً في مربع التأكيد قبل متابعة التحويل؛ لن يتغير الوضع الحالي.");
            }

            DateTime effectiveFrom;
            int fiscalYearId;
            // From here on, the normalized date and the fiscal year id from validation are used
            // instead of the raw date in the request.
            if (!TryValidateEffectiveFrom(request.EffectiveFrom, out effectiveFrom, out fiscalYearId, out string validateError))
            {
                return DaqiqModeConversionResult.Fail(validateError);
            }

            // The backup is taken only after every check passes; from this point every failure
            // leaves the backup file in place and reports its path.
            DaqiqBackupResult backup = BackupNow("قبل تحويل وضع العمل إلى " + title + ".", out string backupError);
            if (backup == null)
            {
                return DaqiqModeConversionResult.Fail(backupError);
            }

            DaqiqModeConversionContext ctx = new DaqiqModeConversionContext
            {
                Request = request,
                EffectiveFrom = effectiveFrom,
                FiscalYearId = fiscalYearId,
                Backup = backup
            };
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    // The delegate and the audit entry share one connection and one transaction.
                    db.InTransaction((conn, tx) =>
                    {
                        ctx.Connection = conn;
                        ctx.Transaction = tx;
                        // execute runs first so that the audit details can include any adjustment
                        // id and notes it places on ctx.
                        execute(ctx);
                        AuditTrailService auditService = new AuditTrailService(conn, tx);
                        string auditAction = string.IsNullOrWhiteSpace(request.AuditActionCode)
                            ? AuditActionConversionExecuted
                            : request.AuditActionCode;
                        string auditDetails = "تأكيد التحويل المسبق بعد نسخة احتياطية؛ الهدف=" + title +
                                              "؛ تاريخ التنفيذ=" + effectiveFrom.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) +
                                              (ctx.AdjustmentRegHeadId.HasValue ? "؛ قيد التسوية ID=" + ctx.AdjustmentRegHeadId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                                              (ctx.ExecutionNotes.Count > 0 ? "؛ ملاحظات التحويل=" + string.Join("، ", ctx.ExecutionNotes) : string.Empty) +
                                              "؛ الملف=" + backup.FilePath + " (" + backup.SizeMB.ToString("F2", CultureInfo.InvariantCulture) + " MB)؛ التحقق=" + backup.Sha256 + "؛ السبب=" + reason;
                        // The audit entry is written inside the same transaction, under the
                        // validated fiscal year.
                        auditService.Log(auditAction, Localization2.UiStrings.chH(), request.ModeKey, auditDetails, request.UserId, fiscalYearId);
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the delegate or the audit write ends up here, and the
                // returned message names the backup file.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting,
                    "DaqiqModeConversionService.Run:" + request.ModeKey, null, ".cs",
                    "ترحيل تهيئة التحويل إلى " + title, null, null, null, DaqiqErrorSeverity.Error);
                return new DaqiqModeConversionResult
                {
                    Success = false,
                    Message = DaqiqErrorHandling.ToUserFriendlyMessage(ex, "تعذّر تطبيق تهيئة وضع العمل " + title + "؛ تم التراجع عن المعاملة وبقيت النسخة الاحتياطية متاحة." , DaqiqErrorCategory.Accounting) + Environment.NewLine + "النسخة الاحتياطية: " + backup.FilePath,
                    BackupFilePath = backup.FilePath,
                    BackupSha256 = backup.Sha256,
                    BackupSizeMB = backup.SizeMB
                };
            }

            // The guard cache is cleared only after the transaction succeeds, so later mode checks
            // read the new state.
            DaqiqModeGuardService.InvalidateCache();
            if (afterCommit != null)
            {
                // An exception in afterCommit is logged as non-critical and does not change the
                // successful result.
                try { afterCommit(); }
                catch (Exception noncriticalEx)
                {
                    DaqiqErrorHandling.LogNonCritical(noncriticalEx, "بعد تطبيق تهيئة وضع العمل", DaqiqErrorCategory.General, null, ".cs", DaqiqErrorSeverity.Info);
                }
            }

            // The success message gives the date, any adjustment id, each execution note on its
            // own bullet line, the backup file with its size, and an optional disclosure note.
            StringBuilder msg = new StringBuilder();
            msg.Append("تم تحويل وضع العمل إلى ").Append(title).Append(" بدءاً من ").Append(effectiveFrom.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append('.');
            if (ctx.AdjustmentRegHeadId.HasValue)
            {
                msg.Append(" تم حفظ قيد تسوية بالرقم ").Append(ctx.AdjustmentRegHeadId.Value.ToString(CultureInfo.InvariantCulture)).Append(" بتاريخ ").Append(effectiveFrom.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append('،');
            }
            msg.Append(" وسُجلت جميع أرصدة كتب الحسابات لتسهيل مراجعة آثار الانتقال.");
            foreach (string note in ctx.ExecutionNotes)
            {
                msg.AppendLine().Append("• ").Append(note);
            }
            msg.AppendLine().Append("النسخة الاحتياطية المُتحقَّقة: ").Append(backup.FilePath).Append(" (").Append(backup.SizeMB.ToString("F2", CultureInfo.InvariantCulture)).Append(" MB).");
            if (!string.IsNullOrWhiteSpace(request.DisclosureNoteAr))
            {
                msg.AppendLine().Append(request.DisclosureNoteAr.Trim());
            }
            return new DaqiqModeConversionResult
            {
                Success = true,
                Message = msg.ToString(),
                BackupFilePath = backup.FilePath,
                BackupSha256 = backup.Sha256,
                BackupSizeMB = backup.SizeMB,
                EffectiveFrom = effectiveFrom,
                AdjustmentRegHeadId = ctx.AdjustmentRegHeadId
            };
        }
    }
}
