/*
 * Turns project movements into display rows, names movement kinds, and reverses or re-posts posted
 * project entries. Load reads the movements for one project and date range through
 * ProjectOperationsService and copies each into a ProjectMovementRow, whose computed properties
 * supply display text. ProjectMovementWriteAdapter takes such a row with a ProjectMovementApproval
 * and checks the reason and approver rules. It then sends the reversal to the revenue screen, to
 * ProjectOperationsService or to the general ReversalEntryService, depending on the entry.
 * RepostAsEdit and LoadDraftForEdit support correcting a posted operation by loading its draft and
 * posting it again.
 */
using System;
using System.Collections.Generic;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// One movement line for display, filled by Load; its flags and codes also decide whether
    /// Reverse accepts it.
    /// </summary>
    public sealed class ProjectMovementRow
    {
        public DateTime Date { get; set; }

        public string KindCode { get; set; }
        public string KindArabic { get; set; }

        public string Effect { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public string QuantityText { get; set; }

        public string UserName { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Journal head id; 0 or less means the row is not tied to an entry and Reverse rejects it.
        /// </summary>
        public int RegHeadId { get; set; }
        public string RegHeadCode { get; set; }

        public string SourceDocType { get; set; }

        public int InvoiceId { get; set; }
        public string InvoiceCode { get; set; }

        /// <summary>
        /// Null for entries that are not project operations; Reverse uses this to choose the
        /// general reversal path.
        /// </summary>
        public ProjectOperationsService.OperationKind? OpKind { get; set; }

        public bool IsReversed { get; set; }
        public string ReversedByCode { get; set; }
        public bool IsReversal { get; set; }
        public bool IsItemOnly { get; set; }

        public bool IsRevenueRun { get; set; }
        public string RevenueRunId { get; set; }

        public bool IsMaterialReturn
        {
            // GetValueOrDefault makes a null OpKind compare as the enum's default value.
            get { return OpKind.GetValueOrDefault() == ProjectOperationsService.OperationKind.MaterialReturn; }
        }

        public bool HasInvoice { get { return InvoiceId > 0; } }

        public string DateText { get { return RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(Date); } }
        public string AmountText { get { return AiTopicModels.StatusVisuals.FormatMoneyText(Amount); } }

        public string DocumentText
        {
            get
            {
                // Prefers the journal entry code, then the invoice code, and shows a dash when
                // both are blank.
                if (!string.IsNullOrWhiteSpace(RegHeadCode)) return RegHeadCode;
                if (!string.IsNullOrWhiteSpace(InvoiceCode)) return InvoiceCode;
                return "—";
            }
        }

        /// <summary>نص توعية المستخدم في خانة «الحالة»: مُعكَّس / عكس قيد سابق / أصلي.</summary>
        public string StatusArabic
        {
            get
            {
                // IsReversal is tested first, so a row flagged both ways shows as a reversal; a
                // reversed row appends the reversing entry code only when one is known.
                if (IsReversal) return "عكس قيد سابق";
                if (IsReversed)
                    return "مُعكَّس" + (string.IsNullOrWhiteSpace(ReversedByCode)
                        ? string.Empty
                        : " (العكس: " + ReversedByCode + ")");
                return "أصلي";
            }
        }
    }

    public static class ProjectMovementsAdapter
    {
        public const string ProjectOpPrefix = "ProjectOp:";

        /// <summary>
        /// Throws for a non-positive project id. Opens one DatabaseAccess for the call and
        /// enumerates every movement inside it, so the returned list is fully built before the
        /// connection is disposed.
        /// </summary>
        public static List<ProjectMovementRow> Load(int centerId, DateTime dateFrom, DateTime dateTo)
        {
            if (centerId <= 0) throw new ArgumentOutOfRangeException(nameof(centerId));

            var rows = new List<ProjectMovementRow>();
            using (var db = new DatabaseAccess())
            {
                var svc = new ProjectOperationsService(db);
                foreach (var m in svc.LoadMovements(centerId, dateFrom, dateTo))
                {
                    rows.Add(new ProjectMovementRow
                    {
                        Date = m.Date,
                        KindCode = m.KindCode,
                        KindArabic = m.KindArabic,
                        Effect = m.Effect,
                        Description = m.Description,
                        Amount = m.Amount,
                        QuantityText = m.QuantityText,
                        UserName = m.UserName,
                        UserId = m.UserId,
                        RegHeadId = m.RegHeadId,
                        RegHeadCode = m.RegHeadCode,
                        SourceDocType = m.SourceDocType,
                        InvoiceId = m.InvoiceId,
                        InvoiceCode = m.InvoiceCode,
                        OpKind = m.OpKind,
                        IsReversed = m.IsReversed,
                        ReversedByCode = m.ReversedByCode,
                        IsReversal = m.IsReversal,
                        IsItemOnly = m.IsItemOnly,
                        IsRevenueRun = m.IsRevenueRun,
                        RevenueRunId = m.RevenueRunId
                    });
                }
            }
            return rows;
        }


        /// <summary>
        /// Picks a label in priority order. A source type that parses as a project operation kind
        /// gets that kind's title, and the revenue source type, compared ignoring case, gets a
        /// fixed label. The items-only revenue type prefers the caller's fallback and otherwise
        /// uses a fixed label. Any other type uses the fallback when it is non-blank, and a generic
        /// label last.
        /// </summary>
        public static string KindArabicFromSource(string sourceDocType, string fallbackDocKind)
        {
            ProjectOperationsService.OperationKind kind;
            if (TryParseOpKind(sourceDocType, out kind))
                return ProjectOperationsService.KindTitle(kind);

            if (string.Equals(sourceDocType, ProjectRevenueRecognitionService.SourceDocType, StringComparison.OrdinalIgnoreCase))
                return "إثبات الإيراد";
            if (string.Equals(sourceDocType, ProjectRevenueRecognitionService.ItemsOnlyRevenueSourceDocType, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(fallbackDocKind) ? "إثبات إيراد (ترحيل أصناف)" : fallbackDocKind;
            if (!string.IsNullOrWhiteSpace(fallbackDocKind))
                return fallbackDocKind;

            return "حركة";
        }

        /// <summary>
        /// Delegates directly to ProjectOperationsService.TryParseSourceDocType.
        /// </summary>
        public static bool TryParseOpKind(string sourceDocType, out ProjectOperationsService.OperationKind kind)
        {
            return ProjectOperationsService.TryParseSourceDocType(sourceDocType, out kind);
        }
    }

    /// <summary>
    /// Reason and sign-off for a reversal or edit. In Reverse, an ActorUserId of 0 means the
    /// current user; ApproverUserId must be positive for both operations.
    /// </summary>
    public sealed class ProjectMovementApproval
    {
        public string Reason { get; set; }
        public int ActorUserId { get; set; }
        public int ApproverUserId { get; set; }
        public string ApproverName { get; set; }

        /// <summary>
        /// Trims the reason, treating null as empty. When an approver is set, it appends the
        /// approver's trimmed name with the id in parentheses, or a generic user label with the id
        /// if the name is blank. Example: reason " wrong qty ", approver 7, blank name gives "wrong
        /// qty", the separator, the approval label, then the user label and 7. Ids are formatted
        /// with the invariant culture.
        /// </summary>
        public string ReasonText
        {
            get
            {
                var baseReason = (Reason ?? string.Empty).Trim();
                if (ApproverUserId <= 0) return baseReason;
                return baseReason + " — اعتماد: " +
                    (string.IsNullOrWhiteSpace(ApproverName) ? ("مستخدم " + ApproverUserId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : ApproverName.Trim() + " (" + ApproverUserId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            }
        }
    }

    public sealed class ProjectMovementReverseResult
    {
        /// <summary>
        /// Stays false on a redirect; RedirectToRevenueScreen tells that case apart from a failed
        /// posting.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReversalRegHeadCode { get; set; }

        /// <summary>إيراد مكرر — العكس من شاشة إثبات الإيراد ثم المتابعة.</summary>
        public bool RedirectToRevenueScreen { get; set; }

        public string RevenueRunId { get; set; }
    }

    public static class ProjectMovementWriteAdapter
    {
        /// <summary>
        /// The checks run in order, and each throws a user-facing error. They require a reason of
        /// at least 5 characters after trimming, an approver and a linked entry, and reject a row
        /// that is itself a reversal, already reversed or a material return. Example: the reason "
        /// ok  " trims to 2 characters and is rejected.
        /// </summary>
        public static ProjectMovementReverseResult Reverse(ProjectMovementRow row, ProjectMovementApproval approval)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (approval == null || string.IsNullOrWhiteSpace(approval.Reason) || approval.Reason.Trim().Length < 5)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("سبب العكس مطلوب (5 أحرف على الأقل)."));
            if (approval.ApproverUserId <= 0)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("العكس يحتاج موافقة مستخدم آخر."));
            if (row.RegHeadId <= 0)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يمكن عكس هذا السطر — رأس القيد غير مرتبط."));
            if (row.IsReversal)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("هذا سطر عكس — يمكن عكس القيد الأصلي فقط."));
            if (row.IsReversed)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("هذا القيد مُعكَّس مسبقاً بواسطة " + row.ReversedByCode + "."));
            if (row.IsMaterialReturn)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("مرتجع المواد قيد جرد — لا يُعكس من هنا؛ للتعديل استخدم «تعديل الترحيل» على القيد."));

            var result = new ProjectMovementReverseResult();
            // The acting user falls back to the current-user setting when the approval names none.
            var userId = approval.ActorUserId > 0 ? approval.ActorUserId : global::App.AppSettings2.Default.CurrentUserID;

            using (var db = new DatabaseAccess())
            {
                string runId;
                // Revenue-recognition entries are not reversed here. The result carries the run id
                // and a message pointing to the revenue screen, with Success left false.
                if (ProjectRevenueRecognitionService.IsRevenueRunEntry(db, row.RegHeadId, out runId))
                {
                    result.RedirectToRevenueScreen = true;
                    result.RevenueRunId = runId;
                    result.Message = "إيراد مكرر — افتح شاشة «إثبات الإيراد» للمشروع وعكس التشغيلة " + runId + " (القيد واحد فقط).";
                    return result;
                }

                // Project operations are reversed through ProjectOperationsService on the same
                // connection and dated with the fiscal year's default document date. The trimmed
                // reason and the approver id are passed separately. A null result is reported as a
                // connection failure.
                if (row.OpKind.HasValue)
                {
                    var svc = new ProjectOperationsService(db);
                    var rev = svc.Reverse(row.RegHeadId, DaqiqFiscalYearContext.GetDefaultDocumentDate(), userId, approval.Reason.Trim(), approval.ApproverUserId);
                    result.Success = rev != null && rev.Success;
                    result.Message = rev == null ? "فشل الاتصال." : rev.Message;
                    result.ReversalRegHeadCode = rev == null ? null : rev.ReversalRegHeadCode;
                    return result;
                }
            }

            // Entries with no operation kind take the general path after the connection is closed.
            // The existing-reversal lookup checks stored data in addition to the row's IsReversed
            // flag.
            var service = new ReversalEntryService();
            var existing = service.FindExistingReversalCode(row.RegHeadId);
            if (!string.IsNullOrWhiteSpace(existing))
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("هذا القيد مُعكَّس مسبقاً بواسطة " + existing + "."));

            // This call takes no approver id, so the approver is carried inside ReasonText.
            var revRaw = service.PostReversal(row.RegHeadId, DaqiqFiscalYearContext.GetDefaultDocumentDate(), userId, approval.ReasonText, false, false);
            result.Success = revRaw != null && revRaw.Success;
            result.Message = revRaw == null ? "فشل الاتصال." : revRaw.Message;
            result.ReversalRegHeadCode = revRaw == null ? null : revRaw.ReversalRegHeadCode;
            return result;
        }

        /// <summary>تصحيح عملية مُرحَّلة = عكس الأصل + إعادة ترحيل بالقيم المصححة.</summary>
        public static ProjectOperationsService.Result RepostAsEdit(ProjectOperationsService service, int originalRegHeadId, ProjectOperationsService.Draft draft, ProjectMovementApproval approval, int userId)
        {
            // Applies the same reason and approver rules as Reverse, but the acting user comes
            // from the caller with no fallback. The service, with its connection, belongs to the
            // caller.
            if (service == null) throw new ArgumentNullException(nameof(service));
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            if (originalRegHeadId <= 0) throw new ArgumentOutOfRangeException(nameof(originalRegHeadId));
            if (approval == null || string.IsNullOrWhiteSpace(approval.Reason) || approval.Reason.Trim().Length < 5)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("سبب تعديل الترحيل مطلوب (5 أحرف على الأقل)."));
            if (approval.ApproverUserId <= 0)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعديل الترحيل يحتاج موافقة مستخدم آخر."));

            return service.RepostAsEdit(originalRegHeadId, draft, userId, approval.Reason.Trim(), approval.ApproverUserId);
        }

        /// <summary>تحميل قائمة تعديل مسودة من قيد مشروع مُرحَّل (null لو غير مدعوم أو غير موجود).</summary>
        public static ProjectOperationsService.Draft LoadDraftForEdit(int regHeadId)
        {
            // A non-positive id returns null without opening a connection; otherwise the
            // connection is disposed before the draft is returned.
            if (regHeadId <= 0) return null;
            using (var db = new DatabaseAccess())
            {
                return new ProjectOperationsService(db).LoadDraftForEdit(regHeadId);
            }
        }
    }
}
