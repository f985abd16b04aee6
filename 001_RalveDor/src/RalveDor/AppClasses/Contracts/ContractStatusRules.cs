/*
 * Lifecycle rules for a contract that work only on status values, dates and amounts from a
 * ContractHeader. CanTransition, AllowedActions and RequiredPermission set what may happen in each
 * status and which permission it needs, and DescribeRefusedTransition turns a refused move into a
 * specific message. The date helpers build on each other: WarrantyStart feeds WarrantyEnd, which
 * DeriveState, IsInWarranty and IsWarrantyOver use, and IsDelayed feeds DaysOverdue, which feeds
 * PenaltyAccrued and then PenaltyFor. PlanRetentionRelease works out, without storing anything,
 * how much retained money may be paid out at the current handover stage.
 */
using System;
using System.Collections.Generic;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// قواعد انتقال حالة العقد + استنتاج «الحالة التنفيذية» + استحقاق الغرامة + صرف الاحتفاظ.
    /// لا تعرف شيئاً عن قاعدة البيانات أو النموذج — مدخلها أرقام وتواريخ وقِيَم تعداد.
    /// </summary>
    public static class ContractStatusRules
    {
        /// <summary>هل يجوز الانتقال من <paramref name="from"/> إلى <paramref name="to"/>؟</summary>
        public static bool CanTransition(ContractStatus from, ContractStatus to)
        {
            // A move to the same status is always refused, so re-applying the current status never
            // counts as a transition.
            if (from == to) return false;
            switch (from)
            {
                case ContractStatus.Draft:
                    return to == ContractStatus.Approved || to == ContractStatus.Cancelled;
                // Approved may go straight to Completed without passing through InProgress.
                case ContractStatus.Approved:
                    return to == ContractStatus.InProgress || to == ContractStatus.Completed || to == ContractStatus.Terminated;
                case ContractStatus.InProgress:
                    return to == ContractStatus.Suspended || to == ContractStatus.Completed || to == ContractStatus.Terminated;
                // A suspended contract can only resume or be terminated; it cannot be completed
                // directly.
                case ContractStatus.Suspended:
                    return to == ContractStatus.InProgress || to == ContractStatus.Terminated;
                case ContractStatus.Completed:
                    return to == ContractStatus.Closed || to == ContractStatus.Terminated;
                // Closed, Terminated, Cancelled and any status not listed have no way out.
                default: // Closed / Terminated / Cancelled — نهائية
                    return false;
            }
        }

        /// <summary>سبب منع الانتقال — لتصبح الرسالة صريحة لا «تعذّر الحفظ».</summary>
        public static string DescribeRefusedTransition(ContractStatus from, ContractStatus to)
        {
            // The message is chosen by the target status, and some cases add a hint for the
            // source; for example, Draft to InProgress adds advice to approve the draft first.
            string fromName = ContractDisplay.StatusName(from);
            switch (to)
            {
                case ContractStatus.Approved:      return "لا يمكن اعتماد عقد «" + fromName + "».";
                // From Suspended the refusal is worded as a failed resume; from any other source
                // it is a failed move to in-progress.
                case ContractStatus.InProgress:    return from == ContractStatus.Suspended
                                                                ? "لا يمكن استئناف عقد «" + fromName + "»."
                                                                : "لا يمكن تحويل عقد «" + fromName + "» إلى «قيد التنفيذ»." + (from == ContractStatus.Draft ? " اعتمد المسودّة أولاً." : string.Empty);
                case ContractStatus.Suspended:     return "لا يمكن تعليق عقد «" + fromName + "».";
                case ContractStatus.Completed:     return "لا يمكن إنهاء عقد «" + fromName + "»." + (from == ContractStatus.Suspended ? " استأنِف العقد أولاً من قسم «الإجراءات»." : string.Empty);
                // The hint is added for InProgress and Approved, because CanTransition lets only
                // Completed reach Closed.
                case ContractStatus.Closed:        return "لا يمكن إقفال عقد «" + fromName + "»." + (from == ContractStatus.InProgress || from == ContractStatus.Approved ? " أنهه (أنجزه) أولاً؛ والإقفال لا يكون على عقد قيد التنفيذ." : string.Empty);
                // A draft has only Approved and Cancelled as exits, so the message points to
                // cancelling or deleting instead.
                case ContractStatus.Terminated:    return from == ContractStatus.Draft ? "لا يمكن إنهاء عقد مسودّة؛ ألغه أو احذفه." : "لا يمكن إنهاء عقد «" + fromName + "».";
                case ContractStatus.Cancelled:     return "لا يمكن إلغاء هذا العقد؛ الإلغاء للمسودّة فقط.";
                default:                           return "لا يمكن الانتقال من «" + fromName + "» إلى «" + ContractDisplay.StatusName(to) + "» بهذه الإجراء.";
            }
        }

        /// <summary>هل تُسمح بتغييرات بنود العقد في هذه الحالة؟</summary>
        public static bool IsEditable(ContractStatus status)
        {
            // Every status after Draft returns false; changes after approval go through CanAmend
            // instead.
            return status == ContractStatus.Draft;
        }

        /// <summary>
        /// بعد الاعتماد لا يتغيّر العقد إلا بمسار «عقد معدّل»؛ العقد المنتهي يقبل تعديل تسوية الإنهاء فقط.
        /// </summary>
        public static bool CanAmend(ContractStatus status, ContractAmendmentKind kind)
        {
            // Approved through Completed accept any kind. Terminated accepts a kind only if it
            // contains the TerminationSettlement bit, so a combined value such as
            // TerminationSettlement plus another kind passes. Draft, Closed and Cancelled refuse.
            switch (status)
            {
                case ContractStatus.Approved:
                case ContractStatus.InProgress:
                case ContractStatus.Suspended:
                case ContractStatus.Completed:
                    return true;
                case ContractStatus.Terminated:
                    return (kind & ContractAmendmentKind.TerminationSettlement) != 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// الإجراءات المسموحة في كل حالة — الطباعة مسموحة دائماً.
        /// </summary>
        public static IList<ContractAction> AllowedActions(ContractStatus status)
        {
            // A new list is built on each call, so a caller may change it without affecting other
            // callers.
            var actions = new List<ContractAction>();
            switch (status)
            {
                case ContractStatus.Draft:
                    actions.Add(ContractAction.Save);
                    actions.Add(ContractAction.Approve);
                    actions.Add(ContractAction.Cancel);
                    actions.Add(ContractAction.DeleteDraft);
                    break;
                case ContractStatus.Approved:
                    actions.Add(ContractAction.StartExecution);
                    actions.Add(ContractAction.Deliver);
                    actions.Add(ContractAction.Amend);
                    actions.Add(ContractAction.Terminate);
                    break;
                case ContractStatus.InProgress:
                    actions.Add(ContractAction.Suspend);
                    actions.Add(ContractAction.Deliver);
                    actions.Add(ContractAction.Amend);
                    actions.Add(ContractAction.Terminate);
                    break;
                case ContractStatus.Suspended:
                    actions.Add(ContractAction.Resume);
                    actions.Add(ContractAction.Amend);
                    actions.Add(ContractAction.Terminate);
                    break;
                case ContractStatus.Completed:
                    actions.Add(ContractAction.FinalAccept);
                    actions.Add(ContractAction.Close);
                    actions.Add(ContractAction.Amend);
                    actions.Add(ContractAction.Renew);
                    actions.Add(ContractAction.Terminate);
                    break;
                // Closed allows only Renew, plus Print, which is added below.
                case ContractStatus.Closed:
                    actions.Add(ContractAction.Renew);
                    break;
                case ContractStatus.Terminated:
                    actions.Add(ContractAction.Amend);   // لتسوية الإنهاء فقط
                    break;
                // Cancelled — لا شيء غير الطباعة.
            }
            actions.Add(ContractAction.Print); // في كل حالة، دائماً
            return actions;
        }

        /// <summary>الصلاحية التي تُفرض قبل تنفيذ إجراء.</summary>
        public static void RequiredPermission(ContractAction action, out string formKey, out PermAction permission)
        {
            // Every action uses the contract form key except Amend, which switches to the
            // amendment form with Add permission.
            formKey = "Contracting.Contract";
            switch (action)
            {
                case ContractAction.Save:          permission = PermAction.Edit; break;
                // Every action that moves the status forward or back needs Approve, while
                // Terminate and Cancel need Void.
                case ContractAction.Approve:
                case ContractAction.StartExecution:
                case ContractAction.Suspend:
                case ContractAction.Resume:
                case ContractAction.Deliver:
                case ContractAction.FinalAccept:
                case ContractAction.Close:
                                                   permission = PermAction.Approve; break;
                case ContractAction.Terminate:
                case ContractAction.Cancel:        permission = PermAction.Void; break;
                case ContractAction.DeleteDraft:   permission = PermAction.Delete; break;
                case ContractAction.Amend:         formKey = "Contracting.ContractAmendment"; permission = PermAction.Add; break;
                case ContractAction.Renew:         permission = PermAction.Add; break;
                case ContractAction.Print:         permission = PermAction.Print; break;
                // Any action not listed falls back to View.
                default:                            permission = PermAction.View; break;
            }
        }

        /// <summary>اسم الإجراء للعرض والسجل.</summary>
        public static string ActionName(ContractAction action)
        {
            switch (action)
            {
                case ContractAction.Save:           return "حفظ المسودّة";
                case ContractAction.Approve:        return "اعتماد";
                case ContractAction.StartExecution: return "تحويل إلى قيد التنفيذ";
                case ContractAction.Suspend:        return "تعليق";
                case ContractAction.Resume:         return "استئناف";
                case ContractAction.Deliver:        return "تسجيل إنجاز / تسليم";
                case ContractAction.FinalAccept:    return "تسجيل قبول نهائي";
                case ContractAction.Close:          return "إقفال";
                case ContractAction.Terminate:      return "إنهاء";
                case ContractAction.Cancel:         return "إلغاء مسودّة";
                case ContractAction.DeleteDraft:    return "حذف مسودّة";
                case ContractAction.Amend:          return "تعديل معتمد";
                case ContractAction.Renew:          return "تجديد";
                case ContractAction.Print:          return "طباعة";
                // Unlisted actions show their enum name.
                default:                            return action.ToString();
            }
        }

        /// <summary>عقد تنفيذي: يُعترف بإيراده عبر الزمن أو نشاطه من أنشطة التنفيذ.</summary>
        public static bool IsExecutionContract(ContractHeader h)
        {
            // A null header never counts as an execution contract.
            if (h == null) return false;
            // Either condition is enough: recognition over time, or an activity code that
            // ContractActivityCodes.IsExecutionActivity accepts.
            return h.RecognitionMode == ContractRecognitionMode.OverTime
                || ContractActivityCodes.IsExecutionActivity(h.ActivityCode);
        }

        /// <summary>تاريخ بدء فترة الضمان حسب محفّز العقد: القبول النهائي، أو التوقيع (وإلا تاريخ
        /// العقد)، وفي غير ذلك تاريخ الاستلام.</summary>
        public static DateTime? WarrantyStart(ContractHeader h)
        {
            if (h == null) return null;
            switch (h.WarrantyStartTrigger)
            {
                // This is null until a final acceptance date is recorded.
                case ContractWarrantyStartTrigger.FinalAcceptance: return h.FinalAcceptanceDate;
                case ContractWarrantyStartTrigger.Signing:         return h.SignedDate ?? h.ContractDate;
                // The handover trigger and any other trigger value use HandoverDate.
                default:                                            return h.HandoverDate;
            }
        }

        /// <summary>تاريخ انتهاء فترة الضمان بإضافة الأشهر إلى البداية. لا ترجع قيمة إذا كان
        /// أي من البداية أو عدد الأشهر مجهولاً.</summary>
        public static DateTime? WarrantyEnd(ContractHeader h)
        {
            var start = WarrantyStart(h);
            // A null header gives a null start, so the method returns before h.WarrantyMonths is
            // read.
            if (!start.HasValue || !h.WarrantyMonths.HasValue) return null;
            // The time of day is dropped before adding months, and AddMonths clamps to the last
            // day of the month: a 31 January start plus one month ends on 28 or 29 February.
            return start.Value.Date.AddMonths(h.WarrantyMonths.Value);
        }

        /// <summary>تأخر تنفيذ: عقد تنفيذي مفتوح تجاوز تاريخ إنهائه ولم يُسجَّل استلامه بعد.</summary>
        public static bool IsDelayed(ContractHeader h, DateTime today)
        {
            if (h == null) return false;
            // Only open contracts can be late; Suspended, Completed and the rest never are.
            if (h.Status != ContractStatus.Approved && h.Status != ContractStatus.InProgress) return false;
            if (!IsExecutionContract(h)) return false;
            if (!h.EndDate.HasValue) return false;
            // The comparison is strict, so a contract that ends today is not late until tomorrow;
            // with an end date of the 10th it counts as delayed on the 11th.
            return h.EndDate.Value.Date < today.Date && !h.HandoverDate.HasValue;
        }

        public static int DaysOverdue(ContractHeader h, DateTime today)
        {
            // IsDelayed guarantees EndDate has a value before it is read below. An end date of the
            // 1st checked on the 11th gives 10.
            if (!IsDelayed(h, today)) return 0;
            return (int)(today.Date - h.EndDate.Value.Date).TotalDays;
        }

        /// <summary>مبلغ الغرامة المتراكم حتى اليوم بعد خصم الأيام المعذورة — محروس بالسقف
        /// (النسبة من قيمة العقد).</summary>
        public static decimal PenaltyAccrued(ContractHeader h, DateTime today, int excusedDays = 0)
        {
            // Without a daily rate the penalty is zero, whatever the delay.
            if (h == null || !h.PenaltyPerDay.HasValue) return 0m;
            // A negative excused count is treated as zero. With 10 days overdue and 3 excused, 7
            // days are charged.
            int late = DaysOverdue(h, today) - Math.Max(0, excusedDays);
            if (late <= 0) return 0m;
            // The cap is a percentage of CurrentValue, the contract's present value.
            return PenaltyFor(late, h.PenaltyPerDay.Value, h.CurrentValue, h.PenaltyCapPercent);
        }

        public static decimal PenaltyFor(int days, decimal perDay, decimal contractValue, decimal? capPercent)
        {
            // Zero or negative days or rates give zero, so callers can pass an unclamped day
            // count.
            if (days <= 0 || perDay <= 0m) return 0m;
            decimal raw = days * perDay;
            if (!capPercent.HasValue) return raw;
            // With 20 days at 500 the raw amount is 10,000; a value of 100,000 with a 5% cap gives
            // a cap of 5,000, and 5,000 is returned.
            decimal cap = contractValue * capPercent.Value / 100m;
            // A negative value or percentage makes the cap zero, which makes the penalty zero.
            if (cap < 0m) cap = 0m;
            return Math.Min(raw, cap);
        }

        /// <summary>عقد مفتوح تجاوز تاريخ إنهائه ولم يُسجَّل استلامه بعد — تنفيذياً كان أو لا.</summary>
        public static bool IsEnded(ContractHeader h, DateTime today)
        {
            // The same test as IsDelayed but without the execution check, so it also covers
            // service-type contracts.
            if (h == null) return false;
            if (h.Status != ContractStatus.Approved && h.Status != ContractStatus.InProgress) return false;
            if (!h.EndDate.HasValue) return false;
            return h.EndDate.Value.Date < today.Date && !h.HandoverDate.HasValue;
        }

        /// <summary>«الحالة التنفيذية» المعروضة — تُستنتج من الحالة والتواريخ ولا يختارها المستخدم.</summary>
        public static string DeriveState(ContractHeader h, DateTime today, int nearExpiryDays, int openMilestones)
        {
            if (h == null) return "—";

            bool execution = IsExecutionContract(h);
            bool inFlight = h.Status == ContractStatus.Approved || h.Status == ContractStatus.InProgress;
            DateTime now = today.Date;

            // Lateness is checked first, so an overdue execution contract never shows as near
            // expiry.
            if (inFlight && execution && h.EndDate.HasValue && h.EndDate.Value.Date < now && !h.HandoverDate.HasValue)
                return "متأخّر";

            // Only InProgress non-execution contracts get this label. An Approved non-execution
            // contract past its end falls to the next check, because a past date is also within
            // the near-expiry window.
            if (h.Status == ContractStatus.InProgress && !execution && h.EndDate.HasValue && h.EndDate.Value.Date < now)
                return "منتهي";
            // The test is inclusive: with nearExpiryDays 30 on the 1st, an end date of the 25th
            // qualifies.
            if (inFlight && h.EndDate.HasValue && h.EndDate.Value.Date <= now.AddDays(nearExpiryDays))
                return "قريب الانتهاء";

            if (h.Status == ContractStatus.Completed)
            {
                // A warranty end on or after today means the contract is in warranty. Otherwise
                // the caller's open milestone count decides between the two completed labels.
                var warrantyEnd = WarrantyEnd(h);
                if (warrantyEnd.HasValue && warrantyEnd.Value.Date >= now) return "في فترة الضمان";
                return openMilestones == 0 ? "مكتمل" : "مكتمل — قيد الاستكمال";
            }

            // Terminated gets the same label as the overdue non-execution case above.
            switch (h.Status)
            {
                case ContractStatus.InProgress:  return execution ? "قيد التنفيذ" : "سارٍ";
                case ContractStatus.Approved:    return "جديد";
                case ContractStatus.Draft:       return "مسودّة";
                case ContractStatus.Suspended:   return "معلّق";
                case ContractStatus.Closed:      return "مقفل";
                case ContractStatus.Terminated:  return "منتهي";
                case ContractStatus.Cancelled:   return "ملغى";
                default:                          return "—";
            }
        }

        /// <summary>هل العقد المكتمل ما زال في فترة الضمان؟</summary>
        public static bool IsInWarranty(ContractHeader h, DateTime today)
        {
            // Only Completed contracts count as being in warranty.
            if (h == null || h.Status != ContractStatus.Completed) return false;
            var end = WarrantyEnd(h);
            return end.HasValue && end.Value.Date >= today.Date;
        }

        /// <summary>هل انتهت فترة الضمان؟ تُعدّ منتهية عند غياب العقد أو عدد الأشهر.</summary>
        public static bool IsWarrantyOver(ContractHeader h, DateTime today)
        {
            if (h == null) return true;
            // Missing or non-positive months count as expired even when no start date is known.
            if (!h.WarrantyMonths.HasValue || h.WarrantyMonths.Value <= 0) return true;
            var end = WarrantyEnd(h);
            // With positive months but no start date this returns false, so IsInWarranty and
            // IsWarrantyOver can both be false for the same contract.
            return end.HasValue && end.Value.Date < today.Date;
        }

        /// <summary>نتيجة تخطيط صرف الاحتفاظ — تُحسب آنياً ولا تُخزَّن.</summary>
        public sealed class RetentionReleasePlan
        {
            /// <summary>
            /// Null means the contract has no release rule.
            /// </summary>
            public ContractRetentionRelease? Mode { get; set; }
            public RetentionStage Stage { get; set; }
            public decimal WithheldToDate { get; set; }
            public decimal ReleasedToDate { get; set; }
            public decimal Balance { get; set; }          // withheldToDate - releasedToDate
            public decimal EntitledToDate { get; set; }   // ما يستحق صرفه حتى الآن حسب المرحلة
            public decimal ReleasableNow { get; set; }    // ما يمكن صرفه الآن بعد تخصيم ما صُرف
            /// <summary>
            /// Derived, so it always agrees with ReleasableNow.
            /// </summary>
            public bool CanRelease { get { return ReleasableNow > 0m; } }
            public string Message { get; set; } // نص بشري قصير يفسّر سبب الحالة
        }

        /// <summary>
        /// The stage depends only on which handover dates fall on or before the as-of date.
        /// </summary>
        public enum RetentionStage
        {
            /// <summary>لم يُسجَّل استلام مؤقت ولا قبول نهائي.</summary>
            None = 0,
            /// <summary>سُجّل الاستلام المؤقت دون قبول نهائي — يُصرف النصف إذا كانت القاعدة نصفين.</summary>
            ProvisionalHandover = 1,
            /// <summary>سُجّل القبول النهائي — يُصرف كامل المتبقّي.</summary>
            FinalHandover = 2,
        }

        /// <summary>تخطيط صرف الاحتفاظ حسب قاعدة <c>RetentionRelease</c> في العقد. العقد بلا قاعدة
        /// لا يُصرف منه، وتوضّح الرسالة السبب.
        /// </summary>
        public static RetentionReleasePlan PlanRetentionRelease(
            ContractHeader h, decimal withheldToDate, decimal releasedToDate, DateTime asOf)
        {
            // Negative inputs are clamped to zero before being passed through
            // MelroliaDecimalPrecision.RoundToMoney.
            decimal withheld = MelroliaDecimalPrecision.RoundToMoney(Math.Max(0m, withheldToDate));
            decimal released = MelroliaDecimalPrecision.RoundToMoney(Math.Max(0m, releasedToDate));

            // Final acceptance wins over provisional handover, and dates after asOf are ignored.
            // Balance and Stage are filled even when the method returns early below.
            var plan = new RetentionReleasePlan
            {
                Mode = h?.RetentionRelease,
                WithheldToDate = withheld,
                ReleasedToDate = released,
                Balance = MelroliaDecimalPrecision.RoundToMoney(Math.Max(0m, withheld - released)),
                Stage = h == null ? RetentionStage.None
                       : h.FinalAcceptanceDate.HasValue && h.FinalAcceptanceDate.Value.Date <= asOf.Date ? RetentionStage.FinalHandover
                       : h.HandoverDate.HasValue && h.HandoverDate.Value.Date <= asOf.Date ? RetentionStage.ProvisionalHandover
                       : RetentionStage.None,
            };

            // Without a rule both entitlement amounts stay zero and only the message explains why.
            if (!plan.Mode.HasValue)
            {
                plan.Message = "اضبط قاعدة صرف الاحتفاظ في العقد أولاً (من بذرة العقد أو بتعديل عقد موجود).";
                return plan;
            }

            // TwoHalves entitles half at provisional handover and the whole amount at final
            // acceptance.
            if (plan.Mode.Value == ContractRetentionRelease.TwoHalves)
            {
                if (plan.Stage == RetentionStage.FinalHandover)
                    plan.EntitledToDate = withheld;
                else if (plan.Stage == RetentionStage.ProvisionalHandover)
                    plan.EntitledToDate = MelroliaDecimalPrecision.RoundToMoney(withheld / 2m);
            }
            else // AllAtFinalAcceptance
            {
                // Any mode other than TwoHalves pays nothing until final acceptance.
                if (plan.Stage == RetentionStage.FinalHandover)
                    plan.EntitledToDate = withheld;
            }

            // With 10,000 withheld and nothing released, provisional handover gives 5,000 now;
            // once that 5,000 is released, 5,000 - 5,000 leaves 0; at final acceptance 10,000 -
            // 5,000 allows 5,000. Taking the minimum with Balance keeps the amount within what is
            // left.
            plan.ReleasableNow = MelroliaDecimalPrecision.RoundToMoney(
                Math.Max(0m, Math.Min(plan.EntitledToDate - released, plan.Balance)));

            // Messages follow a fixed order: no stage, then the mode blocking the stage, then
            // nothing releasable, and finally the amount available.
            if (plan.Stage == RetentionStage.None)
                plan.Message = "لم يُسجل بعد تاريخ استلام مؤقت ولا قبول نهائي في العقد — العقود في هذه فترة الضمان.";
            else if (plan.Mode.Value == ContractRetentionRelease.AllAtFinalAcceptance && plan.Stage != RetentionStage.FinalHandover)
                plan.Message = "قيد العقد الحالي لا يسمح بهذا الصرف قبل القبول النهائي.";
            else if (plan.ReleasableNow <= 0m)
                plan.Message = plan.Stage == RetentionStage.FinalHandover
                    ? "لا يوجد احتفاظ متبقٍ في هذا العقد."
                    : "حُقّق صرف هذه النصف سابقاً.";
            else
                plan.Message = plan.Stage == RetentionStage.FinalHandover
                    ? "العقد مقبول نهائياً — يمكن صرف ما تبقّى من الاحتفاظ."
                    : "العقد في التسليم المؤقت — يمكن صرف نصف الاحتفاظ.";

            return plan;
        }

        /// <summary>أيام متبقية على انتهاء العقد (أيام تقويمية).
        /// لا ترجع قيمة إذا لم يُسجَّل تاريخ إنهاء العقد.</summary>
        public static int? DaysToEnd(ContractHeader h, DateTime today)
        {
            if (h == null || !h.EndDate.HasValue) return null;
            // The result is negative once the end date has passed: an end date of the 5th checked
            // on the 8th gives -3.
            return (int)(h.EndDate.Value.Date - today.Date).TotalDays;
        }
    }
}
