/*
 * Builds and stores monthly installment plans for sale invoices. It loads active interest profiles
 * and computes interest from them. GenerateSchedule splits a total into monthly lines, using
 * ComputeDueDate for dates and RefreshDerivedStatuses to allocate paid money oldest-first and set
 * each line's status. RebalanceAfterEdit keeps a draft's sum equal to the total after a manual
 * change. SavePlanForInvoice validates a draft against the invoice's remaining balance, then
 * writes the header, the interest schedule and the lines through the caller's transaction, so it
 * all commits or rolls back with the invoice. LoadPlanForInvoice reads the latest plan back and
 * recomputes statuses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using App;

namespace RalveDor.Models
{
    /// <summary>
    /// خدمة منطق التقسيط — تحميل الملفات + بناء الجداول + الحفظ.
    /// الحد الأدنى للقسط يُقرأ من SettingValue.
    /// </summary>
    public class InvoiceInstallmentService
    {
        /// <summary>
        /// Half of the 0.001 step used by the three-decimal rounding throughout. Totals that differ
        /// by no more than this count as equal.
        /// </summary>
        public const decimal MoneyTolerance = 0.005m;

        // ══════════════════════════════════════════════════════════════
        //  تحميل ملفات الفائدة الفعّالة
        // ══════════════════════════════════════════════════════════════
        public static List<InstallmentInterestProfile> LoadActiveProfiles()
        {
            // Only active profiles are returned, default first and then by name, so an active
            // default profile is always the first element.
            var profiles = new List<InstallmentInterestProfile>();
            var db = new DatabaseAccess();
            DataTable dt = db.GetData(
                @"SELECT ProfileID, ProfileName, Mode, RatePercent, FixedAmountBC,
                         BracketSizeBC, BracketFeeBC, BracketRule, BaseScope,
                         IsActive, IsDefault, Notes
                  FROM InstallmentInterestProfiles
                  WHERE IsActive = 1
                  ORDER BY IsDefault DESC, ProfileName");
            foreach (DataRow r in dt.Rows)
                profiles.Add(MapProfile(r));
            return profiles;
        }

        public static InstallmentInterestProfile LoadProfile(int profileId)
        {
            // A non-positive id returns null without querying, and an id with no row also returns
            // null.
            if (profileId <= 0) return null;
            var db = new DatabaseAccess();
            DataTable dt = db.GetData(
                @"SELECT ProfileID, ProfileName, Mode, RatePercent, FixedAmountBC,
                         BracketSizeBC, BracketFeeBC, BracketRule, BaseScope,
                         IsActive, IsDefault, Notes
                  FROM InstallmentInterestProfiles
                  WHERE ProfileID = @ID",
                new MySqlParameter("@ID", profileId));
            if (dt.Rows.Count == 0) return null;
            return MapProfile(dt.Rows[0]);
        }

        private static InstallmentInterestProfile MapProfile(DataRow r)
        {
            return new InstallmentInterestProfile
            {
                ProfileID      = Convert.ToInt32(r["ProfileID"]),
                ProfileName    = Convert.ToString(r["ProfileName"]),
                Mode           = Convert.ToString(r["Mode"]),
                RatePercent    = Convert.ToDecimal(r["RatePercent"]),
                FixedAmountBC  = Convert.ToDecimal(r["FixedAmountBC"]),
                BracketSizeBC  = Convert.ToDecimal(r["BracketSizeBC"]),
                BracketFeeBC   = Convert.ToDecimal(r["BracketFeeBC"]),
                BracketRule    = Convert.ToString(r["BracketRule"]),
                BaseScope      = Convert.ToString(r["BaseScope"]),
                IsActive       = Convert.ToBoolean(r["IsActive"]),
                IsDefault      = Convert.ToBoolean(r["IsDefault"]),
                Notes          = Convert.ToString(r["Notes"])
            };
        }

        // ══════════════════════════════════════════════════════════════
        //  حساب الفائدة حسب الملف
        // ══════════════════════════════════════════════════════════════
        public static decimal ComputeInterest(InstallmentInterestProfile profile, decimal baseAmountBC)
        {
            // A null profile or a base of zero or less gives zero interest in every mode,
            // including fixed mode.
            if (profile == null || baseAmountBC <= 0) return 0;

            // A null Mode is treated as none, surrounding spaces are removed, and any unrecognised
            // value falls to the default branch and returns zero. The match is case-sensitive,
            // unlike the bracket rule check below.
            switch ((profile.Mode ?? InstallmentInterestProfile.MODE_NONE).Trim())
            {
                case InstallmentInterestProfile.MODE_PERCENT:
                    if (profile.RatePercent <= 0) return 0;
                    // For example, a base of 1234.5678 at 2.5% is 30.864195, which rounds to
                    // 30.864.
                    return Math.Round(baseAmountBC * profile.RatePercent / 100m, 3, MidpointRounding.AwayFromZero);

                case InstallmentInterestProfile.MODE_FIXED:
                    // Fixed mode ignores the base amount's size once it is positive, and a
                    // negative configured amount is clamped to zero.
                    return Math.Max(0m, Math.Round(profile.FixedAmountBC, 3, MidpointRounding.AwayFromZero));

                case InstallmentInterestProfile.MODE_BRACKET:
                {
                    // A bracket size or fee of zero or less disables bracket interest.
                    if (profile.BracketSizeBC <= 0 || profile.BracketFeeBC <= 0) return 0;
                    decimal raw = baseAmountBC / profile.BracketSizeBC;
                    // Any rule other than prorata, including null, charges whole brackets. For
                    // example, a base of 250 with size 100 and fee 5 gives raw 2.5, which rounds
                    // up to 3, so the fee is 15; under prorata it is 12.5.
                    if (!String.Equals(profile.BracketRule, InstallmentInterestProfile.RULE_PRORATA,
                        StringComparison.OrdinalIgnoreCase))
                        raw = Math.Ceiling(raw);
                    return Math.Round(raw * profile.BracketFeeBC, 3, MidpointRounding.AwayFromZero);
                }
                default:
                    return 0;
            }
        }

        // ══════════════════════════════════════════════════════════════
        //  بناء جدول الأقساط
        // ══════════════════════════════════════════════════════════════
        public static DateTime ComputeDueDate(DateTime firstDueDate, int dayOfMonth, int seqZeroBased)
        {
            // Counting months from the first day of the first due month avoids day drift. Starting
            // 31 Jan with day 31, seq 1 gives 28 or 29 Feb and seq 2 gives 31 Mar again. A day
            // below 1 is raised to 1.
            DateTime monthBase = new DateTime(firstDueDate.Year, firstDueDate.Month, 1).AddMonths(seqZeroBased);
            int day = Math.Min(Math.Max(1, dayOfMonth), DateTime.DaysInMonth(monthBase.Year, monthBase.Month));
            return new DateTime(monthBase.Year, monthBase.Month, day);
        }

        public static List<InstallmentDraftLine> GenerateSchedule(
            decimal totalBC, int monthsCount, DateTime firstDueDate, decimal roundingStepBC)
        {
            var lines = new List<InstallmentDraftLine>();
            // A total or month count of zero or less yields an empty schedule.
            if (totalBC <= 0 || monthsCount <= 0) return lines;

            // Every line reuses the first due date's day, clamped per month by ComputeDueDate.
            int day = firstDueDate.Day;
            decimal cumulative = 0m;
            for (int i = 0; i < monthsCount; i++)
            {
                // Each line is the rounded cumulative share minus what earlier lines took, and the
                // last line takes exactly totalBC, so the sum never drifts. For example, 100 over
                // 3 gives targets 33.333, 66.667 and 100, so the lines are 33.333, 33.334 and
                // 33.333.
                decimal target = (i == monthsCount - 1)
                    ? totalBC
                    : Math.Round(totalBC * (decimal)(i + 1) / monthsCount, 3, MidpointRounding.AwayFromZero);
                decimal amount = target - cumulative;

                // The rounding step applies to every line except the last. The target is reset to
                // the real cumulative so that the last line absorbs the difference. For example,
                // 100 over 3 with step 5 gives 35 (from 33.333), then 30 (from 31.667), then 35.
                if (roundingStepBC > 0 && i < monthsCount - 1)
                {
                    amount = Math.Round(amount / roundingStepBC, 0, MidpointRounding.AwayFromZero) * roundingStepBC;
                    if (amount < 0) amount = 0;
                    // This clamp keeps the rounded lines from overshooting the total, which would
                    // otherwise leave a negative last line.
                    if (cumulative + amount > totalBC) amount = Math.Max(0m, totalBC - cumulative);
                    target = cumulative + amount;
                }

                lines.Add(new InstallmentDraftLine
                {
                    SeqNo     = i + 1,
                    DueDate   = ComputeDueDate(firstDueDate, day, i),
                    AmountBC  = amount
                });
                cumulative = target;
            }
            // With nothing paid, a new schedule gets statuses only from due dates compared with
            // today.
            RefreshDerivedStatuses(lines, 0);
            return lines;
        }

        /// <summary>تطبيق تحصيلات الفاتورة على القسط الأقدم فالأحدث.</summary>
        public static void RefreshDerivedStatuses(List<InstallmentDraftLine> lines, decimal totalPaidOnPlanBC)
        {
            if (lines == null) return;
            // A negative paid total counts as zero. The pool is spent on lines in SeqNo order, and
            // lines are updated in place without reordering the list. A negative AmountBC is
            // treated as zero due.
            decimal pool = Math.Max(0m, totalPaidOnPlanBC);
            DateTime today = DateTime.Today;
            foreach (var ln in lines.OrderBy(x => x.SeqNo))
            {
                decimal due = Math.Max(0m, Math.Round(ln.AmountBC, 3, MidpointRounding.AwayFromZero));
                decimal applied = Math.Min(due, pool);
                pool = Math.Max(0m, pool - applied);
                decimal rem = Math.Max(0m, due - applied);
                ln.PaidBC = Math.Round(applied, 3, MidpointRounding.AwayFromZero);
                ln.RemainingBC = Math.Round(rem, 3, MidpointRounding.AwayFromZero);

                // The status is chosen from what remains and what was applied. For example, with
                // two lines of 100 and 150 paid, the first is paid and the second gets 50 applied
                // with 50 remaining, so it is partial, or partial-overdue if its due date is
                // before today.
                if (rem <= 0.005m)
                {
                    ln.InstallmentStatus = InstallmentDraftLine.STATUS_PAID;
                    ln.OverdueDays = 0;
                }
                else if (applied > 0.005m)
                {
                    if (ln.DueDate.Date < today)
                    {
                        ln.InstallmentStatus = InstallmentDraftLine.STATUS_PARTIAL_OVERDUE;
                        // Overdue days are whole calendar days between the due date and the
                        // machine's current date.
                        ln.OverdueDays = (int)(today - ln.DueDate.Date).TotalDays;
                    }
                    else
                    {
                        ln.InstallmentStatus = InstallmentDraftLine.STATUS_PARTIAL;
                        ln.OverdueDays = 0;
                    }
                }
                else if (ln.DueDate.Date < today)
                {
                    ln.InstallmentStatus = InstallmentDraftLine.STATUS_OVERDUE;
                    ln.OverdueDays = (int)(today - ln.DueDate.Date).TotalDays;
                }
                else if (ln.DueDate.Date == today)
                {
                    ln.InstallmentStatus = InstallmentDraftLine.STATUS_DUE;
                    ln.OverdueDays = 0;
                }
                else
                {
                    ln.InstallmentStatus = InstallmentDraftLine.STATUS_NOT_DUE;
                    ln.OverdueDays = 0;
                }
            }
        }

        /// <summary>
        /// بعد تعديل قسط، يعيد توزيع الباقي على الأقساط اللاحقة بالتساوي (مع الحفاظ على الإجمالي).
        /// </summary>
        public static void RebalanceAfterEdit(List<InstallmentDraftLine> lines, int editedIndex, decimal totalBC)
        {
            // A null list or an out-of-range index leaves the lines untouched.
            if (lines == null || editedIndex < 0 || editedIndex >= lines.Count) return;

            decimal editedSum = 0;
            // Every line up to and including the edited one is kept fixed, not only the edited
            // line.
            for (int i = 0; i <= editedIndex; i++)
                editedSum += lines[i].AmountBC;

            int remainingCount = lines.Count - editedIndex - 1;
            decimal remaining = totalBC - editedSum;
            // When the last line was edited there is nothing left to absorb a difference, so the
            // fixed sum must match the total within tolerance. Otherwise it throws without
            // changing any line.
            if (remainingCount == 0)
            {
                if (Math.Abs(remaining) > MoneyTolerance)
                    throw new InvalidOperationException(
                        $"المبالغ المدخلة ({editedSum}) لا تساوي الإجمالي ({totalBC}).\nعدّل الأقساط لتصبح الفروق صفراً.");
                return;
            }
            // The exception is raised before any line changes. A small negative remainder within
            // tolerance is still spread, and the zero clamp below turns it into zero amounts.
            if (remaining < -MoneyTolerance)
                throw new InvalidOperationException(
                    $"مبلغ القسط ({editedSum}) يتجاوز الإجمالي ({totalBC}).");

            decimal cumul = 0m;
            for (int k = 0; k < remainingCount; k++)
            {
                // This uses the same cumulative split as GenerateSchedule but with no rounding
                // step, and it relies on list position matching SeqNo order. For example, 4 lines
                // totalling 1000 with the first edited to 400 leave 600, split into 200 each.
                decimal target = (k == remainingCount - 1)
                    ? remaining
                    : Math.Round(remaining * (decimal)(k + 1) / remainingCount, 3, MidpointRounding.AwayFromZero);
                var ln = lines[editedIndex + 1 + k];
                ln.AmountBC = Math.Max(0m, target - cumul);
                cumul = target;
            }
        }

        // ══════════════════════════════════════════════════════════════
        //  حفظ خطة التقسيط داخل معاملة واحدة مع الفاتورة
        // ══════════════════════════════════════════════════════════════
        public void SavePlanForInvoice(RalveDor.Invoice inv, InstallmentPlanDraft draft, MySqlTransaction transaction)
        {
            // Both the invoice and an open transaction are required, because every read and write
            // below runs on the transaction's connection.
            if (inv == null || transaction == null)
                throw new InvalidOperationException("بيانات الحفظ غير مكتملة.");

            // Without the plans table, saving with no draft is a no-op, but a draft cannot be
            // stored and the save throws.
            if (!TableExists(transaction, "InstallmentPlans"))
            {
                if (draft != null)
                    throw new InvalidOperationException(
                        "خطة التقسيط مفعّلة لكن جداول التقسيط غير مثبّتة في قاعدة البيانات.");
                return;
            }

            // ── وضع «تقسيط من الفاتورة» ──
            if (!inv.InstallmentPlanResolved)
            {
                // For an unresolved plan, the draft is ignored. Any pending remaining amount must
                // equal the invoice's remaining balance rounded to 3 places within tolerance, and
                // nothing is written.
                object pendingRem = ExecuteScalar(transaction,
                    "SELECT Rimining FROM pending_invoice_installments WHERE InvoiceID = @ID",
                    new MySqlParameter("@ID", inv.InvoiceID));
                if (pendingRem != null && pendingRem != DBNull.Value)
                {
                    decimal pend = Convert.ToDecimal(pendingRem);
                    if (Math.Abs(pend - Math.Round(inv.Rimining, 3, MidpointRounding.AwayFromZero)) > MoneyTolerance)
                        throw new InvalidOperationException(
                            $"المبلغ المسجّل للتقسيط ({pend}) لا يطابق متبقي الفاتورة ({inv.Rimining}).\n" +
                            "أعد استلام الفاتورة الآجلة ثم الترحيل.");
                }
                return;
            }

            // منع التقسيط المزدوج — خطة نشطة واحدة لكل فاتورة
            object existing = ExecuteScalar(transaction,
                "SELECT COUNT(*) FROM InstallmentPlans WHERE InvoiceID = @ID AND Status = 'Active'",
                new MySqlParameter("@ID", inv.InvoiceID));
            // Any active plan already linked to the invoice blocks the save, and the message shows
            // the count found.
            if (existing != null && existing != DBNull.Value && Convert.ToInt32(existing) > 0)
                throw new InvalidOperationException(
                    "هذه الفاتورة لديها خطة تقسيط نشطة بالفعل (#" + Convert.ToInt32(existing) + ")." + Environment.NewLine +
                    "أنجز الخطة السابقة أو اتصل بالمدير لإلغائها قبل حفظ خطة جديدة.");

            // أزل أي بقايا قديمة
            Exec(transaction, "DELETE FROM pending_invoice_installments WHERE InvoiceID = @ID",
                new MySqlParameter("@ID", inv.InvoiceID));

            // The pending rows are already deleted at this point, so a resolved invoice with no
            // draft only clears them.
            if (draft == null) return;

            if (!DaqiqInvoiceKinds.IsSale(inv.InvoiceType))
                throw new InvalidOperationException("التقسيط متاح لفواتير البيع فقط.");

            // Pay type 0 is rejected. Only sale invoices that are not cash can carry a plan.
            if (inv.InvoicePayType == 0)
                throw new InvalidOperationException(
                    "فاتورة التقسيط يجب ألا تكون نقداً (نوع الدفع = نقد).\n" +
                    "أعدها آجلة أولاً ثم احفظ التقسيط.");

            if (draft.MonthsCount <= 0 || draft.Lines == null || draft.Lines.Count == 0)
                throw new InvalidOperationException("خطة التقسيط لا تحتوي على أي أقساط.");
            // The draft must have exactly MonthsCount lines.
            if (draft.Lines.Count != draft.MonthsCount)
                throw new InvalidOperationException("عدد الأسطر لا يطابق عدد الأقساط المحدد.");

            // The remaining balance is rounded to 3 places and must be positive. The draft's
            // TotalScheduledBC, not a sum of the lines here, must match it within 0.005; for
            // example, 500.000 against 499.996 passes.
            decimal invoiceRem = Math.Round(inv.Rimining, 3, MidpointRounding.AwayFromZero);
            if (invoiceRem <= 0)
                throw new InvalidOperationException("لا يوجد متبقٍ للتقسيط.");

            decimal total = Math.Round(draft.TotalScheduledBC, 3, MidpointRounding.AwayFromZero);

            if (Math.Abs(total - invoiceRem) > MoneyTolerance)
                throw new InvalidOperationException(
                    $"مجموع الأقساط ({total}) لا يطابق متبقي الفاتورة ({invoiceRem}).");

            // The mode is read inside the same transaction and passed to both the header insert
            // and the interest schedule generator.
            string mode = InstallmentInterestDeferralService.CurrentModeForPosting(transaction);

            // A minimum of zero turns off the per-line minimum check.
            decimal minInst = ReadMinInstallment();

            // After sorting, SeqNo values must run 1..n with no gaps or duplicates. Amounts must
            // not be negative. Lines of exactly zero skip the minimum check. Due dates must not go
            // backwards, though equal dates are allowed. With a minimum of 50, 49.996 passes and
            // 49.99 fails.
            int seq = 0;
            DateTime prevDate = DateTime.MinValue;
            foreach (var ln in draft.Lines.OrderBy(x => x.SeqNo))
            {
                seq++;
                if (ln.SeqNo != seq)
                    throw new InvalidOperationException("أرقام الأقساط غير مرتّبة.");
                if (ln.AmountBC < 0)
                    throw new InvalidOperationException($"مبلغ القسط رقم {ln.SeqNo} سالب.");
                if (minInst > 0 && ln.AmountBC > 0 && ln.AmountBC < minInst - MoneyTolerance)
                    throw new InvalidOperationException(
                        $"القسط رقم {ln.SeqNo} ({ln.AmountBC}) أصغر من الحد الأدنى ({minInst}).");
                if (ln.DueDate.Date < prevDate.Date)
                    throw new InvalidOperationException("تواريخ الأقساط يجب أن تتصاعد.");
                prevDate = ln.DueDate;
            }

            // The header is stored as Active. DayOfMonth comes from the first due date. Optional
            // profile, override user and creator ids become NULL when zero or less, and notes are
            // trimmed or stored as NULL when blank.
            Exec(transaction,
                @"INSERT INTO InstallmentPlans
                  (InvoiceID, MonthsCount, FirstDueDate, DayOfMonth, DownPaymentBC, TotalScheduledBC,
                   InterestProfileID, InterestModeSnapshot, InterestBaseBC, InterestAmountBC,
                   InterestOverridden, InterestOverriddenBy, RoundingStepBC, Notes, CreatedUserID, Status)
                  VALUES
                  (@Invoice, @Months, @First, @Day, @Down, @Total,
                   @ProfID, @Mode, @IBase, @IAmt,
                   @Override, @OverBy, @Step, @Notes, @CreatedBy, 'Active')",
                new MySqlParameter("@Invoice", inv.InvoiceID),
                new MySqlParameter("@Months", draft.MonthsCount),
                new MySqlParameter("@First", draft.FirstDueDate.Date),
                new MySqlParameter("@Day", draft.FirstDueDate.Day),
                new MySqlParameter("@Down", draft.DownPaymentBC),
                new MySqlParameter("@Total", total),
                new MySqlParameter("@ProfID", draft.InterestProfileID > 0 ? (object)draft.InterestProfileID : DBNull.Value),
                new MySqlParameter("@Mode", draft.InterestModeSnapshot ?? InstallmentInterestProfile.MODE_NONE),
                new MySqlParameter("@IBase", draft.InterestBaseBC),
                new MySqlParameter("@IAmt", draft.InterestAmountBC),
                new MySqlParameter("@Override", draft.InterestOverridden ? 1 : 0),
                new MySqlParameter("@OverBy", draft.InterestOverriddenBy > 0 ? (object)draft.InterestOverriddenBy : DBNull.Value),
                new MySqlParameter("@Step", draft.RoundingStepBC),
                new MySqlParameter("@Notes", String.IsNullOrWhiteSpace(draft.Notes) ? (object)DBNull.Value : draft.Notes.Trim()),
                new MySqlParameter("@CreatedBy", AppSettings2.Default.CurrentUserID > 0 ? (object)AppSettings2.Default.CurrentUserID : DBNull.Value),
                new MySqlParameter("@M", mode));

            // LAST_INSERT_ID is per connection, so it is read right after the header insert and
            // before any other statement on this connection can insert rows.
            long planId;
            using (var cLast = new MySqlCommand("SELECT LAST_INSERT_ID()", transaction.Connection, transaction))
                planId = Convert.ToInt64(cLast.ExecuteScalar());

            // The generator receives the lines in SeqNo order with date-only due dates, matching
            // the lines inserted below.
            var flows = draft.Lines.OrderBy(x => x.SeqNo)
                .Select(x => new InstallmentInterestAmortizationRules.Flow
                {
                    DueDate  = x.DueDate.Date,
                    AmountBC = x.AmountBC
                })
                .ToList();
            // When the invoice has no date, the current time is used as the schedule's start date.
            InstallmentInterestDeferralService.GenerateScheduleInTransaction(
                transaction, (int)planId, draft.InterestAmountBC, draft.MonthsCount,
                inv.InvoiceDate ?? DateTime.Now, mode, flows);

            // Only sequence, date and amount (rounded to 3 places) are written. Paid, remaining
            // and status values are derived later by RefreshDerivedStatuses on load.
            foreach (var ln in draft.Lines.OrderBy(x => x.SeqNo))
            {
                Exec(transaction,
                    @"INSERT INTO InstallmentPlanLines (PlanID, SeqNo, DueDate, AmountBC)
                      VALUES (@PlanID, @Seq, @Due, @Amt)",
                    new MySqlParameter("@PlanID", planId),
                    new MySqlParameter("@Seq", ln.SeqNo),
                    new MySqlParameter("@Due", ln.DueDate.Date),
                    new MySqlParameter("@Amt", Math.Round(ln.AmountBC, 3, MidpointRounding.AwayFromZero)));
            }
        }

        public static InstallmentPlanDraft LoadPlanForInvoice(int invoiceId)
        {
            // A non-positive id or a missing plans table returns null. Reads use a new
            // DatabaseAccess, not the save transaction.
            if (invoiceId <= 0) return null;
            var db = new DatabaseAccess();
            if (!new MultiCurrencyDbCompat(db).TableExists("InstallmentPlans"))
                return null;

            // The newest plan by PlanID is taken, whatever its Status.
            DataTable dt = db.GetData(
                @"SELECT PlanID, MonthsCount, FirstDueDate, DownPaymentBC,
                         InterestProfileID, InterestModeSnapshot, InterestBaseBC, InterestAmountBC,
                         InterestOverridden, InterestOverriddenBy, RoundingStepBC, Notes
                  FROM InstallmentPlans
                  WHERE InvoiceID = @ID
                  ORDER BY PlanID DESC LIMIT 1",
                new MySqlParameter("@ID", invoiceId));
            if (dt.Rows.Count == 0) return null;

            DataRow h = dt.Rows[0];
            var draft = new InstallmentPlanDraft
            {
                MonthsCount         = Convert.ToInt32(h["MonthsCount"]),
                FirstDueDate        = Convert.ToDateTime(h["FirstDueDate"]),
                DownPaymentBC       = Convert.ToDecimal(h["DownPaymentBC"]),
                InterestProfileID   = h["InterestProfileID"] == DBNull.Value ? 0 : Convert.ToInt32(h["InterestProfileID"]),
                InterestModeSnapshot= Convert.ToString(h["InterestModeSnapshot"]),
                InterestBaseBC      = Convert.ToDecimal(h["InterestBaseBC"]),
                InterestAmountBC    = Convert.ToDecimal(h["InterestAmountBC"]),
                InterestOverridden  = Convert.ToBoolean(h["InterestOverridden"]),
                InterestOverriddenBy= h["InterestOverriddenBy"] == DBNull.Value ? 0 : Convert.ToInt32(h["InterestOverriddenBy"]),
                RoundingStepBC      = Convert.ToDecimal(h["RoundingStepBC"]),
                Notes               = Convert.ToString(h["Notes"])
            };

            long currentPlanId = Convert.ToInt64(h["PlanID"]);

            DataTable dtl = null;
            // Any exception from the query with payment columns, or an empty result from it, leads
            // to the simpler query below, which reads only sequence, date and amount.
            try
            {
                dtl = db.GetData(
                    @"SELECT SeqNo, DueDate, AmountBC, PaidBC, RemainingBC, InstallmentStatus, OverdueDays
                      FROM InstallmentPlanLines
                      WHERE PlanID = @Plan
                      ORDER BY SeqNo",
                    new MySqlParameter("@Plan", currentPlanId));
            }
            catch
            {
                dtl = null;
            }

            if (dtl != null && dtl.Rows.Count > 0)
            {
                foreach (DataRow r in dtl.Rows)
                {
                    draft.Lines.Add(new InstallmentDraftLine
                    {
                        SeqNo               = Convert.ToInt32(r["SeqNo"]),
                        DueDate             = Convert.ToDateTime(r["DueDate"]),
                        AmountBC            = Convert.ToDecimal(r["AmountBC"]),
                        PaidBC              = r["PaidBC"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PaidBC"]),
                        RemainingBC         = r["RemainingBC"] == DBNull.Value ? Convert.ToDecimal(r["AmountBC"]) : Convert.ToDecimal(r["RemainingBC"]),
                        InstallmentStatus   = Convert.ToString(r["InstallmentStatus"]) ?? InstallmentDraftLine.STATUS_NOT_DUE,
                        OverdueDays         = r["OverdueDays"] == DBNull.Value ? 0 : Convert.ToInt32(r["OverdueDays"])
                    });
                }
                // The stored paid amounts are summed and reallocated oldest-first, which
                // overwrites the stored per-line paid, remaining, status and overdue values. For
                // example, lines of 100 each with 0 and 100 stored paid end with the 100 on the
                // first line.
                draft.TotalPaidOnPlanBC = draft.Lines.Sum(x => x.PaidBC);
                RefreshDerivedStatuses(draft.Lines, draft.TotalPaidOnPlanBC);
            }
            else
            {
                dt = db.GetData(
                    @"SELECT SeqNo, DueDate, AmountBC
                      FROM InstallmentPlanLines
                      WHERE PlanID = @Plan
                      ORDER BY SeqNo",
                    new MySqlParameter("@Plan", currentPlanId));
                foreach (DataRow r in dt.Rows)
                {
                    draft.Lines.Add(new InstallmentDraftLine
                    {
                        SeqNo     = Convert.ToInt32(r["SeqNo"]),
                        DueDate   = Convert.ToDateTime(r["DueDate"]),
                        AmountBC  = Convert.ToDecimal(r["AmountBC"])
                    });
                }
                // In the fallback path, lines have no payment data, so statuses come from due
                // dates only.
                RefreshDerivedStatuses(draft.Lines, 0);
            }

            return draft;
        }

        /// <summary>
        /// A database access object can be passed in to reuse it. A missing table or a NULL count
        /// gives zero.
        /// </summary>
        public static int CountActivePlans(DatabaseAccess db = null)
        {
            db = db ?? new DatabaseAccess();
            if (!new MultiCurrencyDbCompat(db).TableExists("InstallmentPlans"))
                return 0;
            object v = db.ExecuteScalar(
                "SELECT COUNT(*) FROM InstallmentPlans WHERE Status = 'Active'");
            return (v == null || v == DBNull.Value) ? 0 : Convert.ToInt32(v);
        }

        /// <summary>
        /// The setting defaults to zero, which SavePlanForInvoice treats as no minimum.
        /// </summary>
        public static decimal ReadMinInstallment()
            => DaqiqSettingsService.GetDecimal(DaqiqSettingsService.KEY_MIN_INSTALLMENT, 0m);

        // ══════════════════════════════════════════════════════════════
        //  Helpers
        // ══════════════════════════════════════════════════════════════
        private static bool TableExists(MySqlTransaction tx, string tableName)
        {
            // The lookup is limited to the connection's current schema and runs inside the
            // caller's transaction.
            using (var cmd = new MySqlCommand(
                @"SELECT COUNT(*) FROM information_schema.tables
                  WHERE table_schema = DATABASE() AND table_name = @T",
                tx.Connection, tx))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add(new MySqlParameter("@T", tableName));
                // A null scalar counts as zero, so the table is reported as missing.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
        }

        /// <summary>
        /// Binds the command to the transaction's connection and transaction with a 30-second
        /// timeout and returns the first column of the first row. Parameters are optional.
        /// </summary>
        private static object ExecuteScalar(MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (var cmd = new MySqlCommand(sql, tx.Connection, tx))
            {
                cmd.CommandTimeout = 30;
                if (pars != null) cmd.Parameters.AddRange(pars);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Same binding as ExecuteScalar, but runs a statement whose result is not read.
        /// </summary>
        private static void Exec(MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (var cmd = new MySqlCommand(sql, tx.Connection, tx))
            {
                cmd.CommandTimeout = 30;
                if (pars != null) cmd.Parameters.AddRange(pars);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
