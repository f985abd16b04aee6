/*
 * Handles installment interest that is recognized over time instead of at invoice time. It decides
 * which mode applies, writes a pending amortization schedule for a plan, posts due slices as one
 * journal entry per run, reverses runs, cancels plans, and reconciles the deferred-interest
 * account against the schedule. Mode reads inside a posting transaction are pinned per
 * transaction, so journal construction and GenerateScheduleInTransaction see one policy. Each
 * posting path builds a Regs entry, saves it inside InTransaction, then updates slice rows
 * filtered by status, so a slice changes state only from the status it was read in. PostPeriod and
 * CancelRun serialize on the named MySQL lock in AccountsCenter.SaveLockName, and PostPeriod
 * relies on BuildPreview for its checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// خدمة تأجيل فوائد الأقساط: توليد جدول الإطفاء، ترحيل الإطفاء الدوري،
    /// إلغاء الخطط وبنود الإطفاء، والتحقق من رصيد حساب الفوائد المؤجلة.
    /// </summary>
    public static class InstallmentInterestDeferralService
    {
        /// <summary>
        /// The mode readers (CurrentMode, CurrentModeForPosting, ModeForInvoiceSave) reduce any
        /// stored text to one of these two values. Trimmed text equal to Deferred, ignoring case,
        /// becomes ModeDeferred, and anything else becomes ModeImmediate.
        /// </summary>
        public const string ModeImmediate = "Immediate";
        public const string ModeDeferred = "Deferred";
        // The names the invoice save and the amortization screen use for the deferred mode.
        public const string ModeFuture = ModeDeferred;
        /// <summary>The amortization screen's name for the mode it serves (deferred interest), the one that needs no warning.</summary>
        public const string MODE_TRUST = ModeDeferred;
        /// <summary>
        /// Status values are written to both plan and schedule rows and matched exactly in queries.
        /// A slice stays pending until a run marks it amortized or a cancel marks it cancelled, and
        /// CancelRun can move an amortized slice back to pending.
        /// </summary>
        public const string StatusPending = "معلق";
        public const string StatusAmortized = "مطفأ";
        public const string StatusCancelled = "ملغى";
        public const string RunMarkerPrefix = "[INTEREST_AMORT_RUN]";
        /// <summary>
        /// Rule keys are looked up in melrolia_operation_account_rules by GetMappedAccountId. The
        /// deferred key gives the account debited when interest is released, and the income key
        /// gives the account credited.
        /// </summary>
        public const string DeferredRuleKey = "INSTALLMENT_INTEREST_DEFERRED";
        public const string IncomeRuleKey = "INSTALLMENT_INTEREST_INCOME";
        /// <summary>
        /// GetMappedAccountId throws this exact text when the mapping is missing, and
        /// BuildGovernanceCheck compares against the same constant to tell a missing mapping from
        /// other failures.
        /// </summary>
        private const string DeferredAccountMissingMessage =
            "لم يُحدَّد حساب «إيراد فوائد أقساط مؤجل» - لم يُرحَّل شيء." + "\r\n" +
            "افتح شاشة (حسابات الترحيل التلقائي) ← مجموعة فوائد الأقساط، وحدّد حساب (إيراد فوائد أقساط مؤجل) ثم أعد المحاولة.";
        private const string IncomeAccountMissingMessage =
            "لم يُحدَّد حساب «إيراد فوائد البيع بالأقساط» - لم يُرحَّل شيء." + "\r\n" +
            "افتح شاشة (حسابات الترحيل التلقائي) ← مجموعة فوائد الأقساط، وحدّد حساب (إيراد فوائد البيع بالأقساط) ثم أعد المحاولة.";
        /// <summary>
        /// GetClosedPeriodMitigationBC counts heads of this type as closing entries; the value is
        /// concatenated into the SQL text as a number.
        /// </summary>
        private const int ClosingRegHeadType = 7;

        /// <summary>
        /// سياسة الإطفاء المقروءة داخل كل معاملة: أول قراءة داخل المعاملة تُثبَّت،
        /// فتبقى السياسة واحدة بين بناء القيد وتوليد الجدول. تعيش القيمة ما دام كائن المعاملة حياً.
        /// </summary>
        private static readonly ConditionalWeakTable<MySqlTransaction, string> PolicyReadInTransaction =
            new ConditionalWeakTable<MySqlTransaction, string>();

        /// <summary>
        /// Reads the global mode through the settings service, outside any transaction. Trimmed
        /// text equal to Deferred, ignoring case, gives ModeDeferred; anything else, including an
        /// empty or missing setting, gives ModeImmediate. For example " deferred " yields
        /// ModeDeferred, while "Future" yields ModeImmediate.
        /// </summary>
        public static string CurrentMode()
        {
            try
            {
                string mode = (MelroliaSettingsService.GetString(
                    MelroliaSettingsService.InterestAmortizationModeKey, ModeImmediate) ?? string.Empty).Trim();
                return string.Equals(mode, ModeDeferred, StringComparison.OrdinalIgnoreCase) ? ModeDeferred : ModeImmediate;
            }
            catch (Exception ex)
            {
                // المسار الافتراضي يبقى الفائدة الكاملة عند تعذّر قراءة الإعداد.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.CurrentMode", null, "settings", "قراءة سياسة إطفاء فوائد الأقساط.", null, null, null, MelroliaErrorSeverity.Warning);
                return ModeImmediate;
            }
        }

        /// <summary>
        /// The == comparison is reliable because CurrentMode only ever returns one of the two
        /// constants.
        /// </summary>
        public static bool IsDeferredMode()
        {
            return CurrentMode() == ModeDeferred;
        }

        /// <summary>
        /// يقرأ سياسة الإطفاء بنفس معاملة الترحيل، ويُثبّت أول قراءة لكل معاملة.
        /// </summary>
        public static string CurrentModeForPosting(MySqlTransaction transaction)
        {
            // A transaction without a connection cannot carry the query below, so both cases throw
            // instead of falling back to a default mode.
            if (transaction == null || transaction.Connection == null)
            {
                throw new InvalidOperationException("لا توجد معاملة فعّالة لقراءة سياسة إطفاء فوائد الأقساط.");
            }

            // On a cache hit, a second call with the same transaction object returns the first
            // answer even if the setting row changed in between.
            if (PolicyReadInTransaction.TryGetValue(transaction, out string cachedMode))
            {
                return cachedMode;
            }

            string scopedMode;
            try
            {
                // Queries the settings table directly on the caller's connection and transaction
                // instead of through MelroliaSettingsService, so the read takes part in the
                // posting transaction.
                const string sql =
                    "SELECT setting_value FROM melrolia_settings WHERE setting_key = @key LIMIT 1";

                using (MySqlCommand command = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    command.Parameters.Add(new MySqlParameter("@key", MySqlDbType.VarChar)
                    {
                        Value = MelroliaSettingsService.InterestAmortizationModeKey
                    });

                    object value = command.ExecuteScalar();

                    // A missing row or a NULL value becomes an empty string, which the
                    // normalization below turns into ModeImmediate.
                    scopedMode = value == null || value == DBNull.Value
                        ? string.Empty
                        : Convert.ToString(value);
                }
            }
            catch (Exception ex)
            {
                // Unlike CurrentMode, a failure here does not fall back to ModeImmediate: it is
                // logged and rethrown as a user-facing error, so the posting stops.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.CurrentModeForPosting", null, "settings", "قراءة سياسة إطفاء فوائد الأقساط داخل معاملة الترحيل.", null, null, null, MelroliaErrorSeverity.Error);
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر قراءة سياسة إطفاء فوائد الأقساط داخل نفس معاملة الترحيل." + Environment.NewLine +
                    "أعد تشغيل البرنامج ثم أعد الترحيل." + Environment.NewLine +
                    "إذا تكرر الخطأ فالمشكلة في اتصال قاعدة البيانات أو صلاحية قراءة الإعدادات.", ex));
            }

            string resolved = string.Equals(
                (scopedMode ?? string.Empty).Trim(),
                ModeDeferred,
                StringComparison.OrdinalIgnoreCase)
                    ? ModeDeferred
                    : ModeImmediate;

            // GetValue stores resolved only when no entry exists yet. If another caller added an
            // entry for the same transaction first, that stored value is returned, so the pinned
            // value is always the first one recorded.
            return PolicyReadInTransaction.GetValue(transaction, _ => resolved);
        }

        /// <summary>
        /// القيد المحاسبي لفاتورة المبيعات: اتبع اختيار الفاتورة إن وُجد وإلا اتبع السياسة العامة.
        /// </summary>
        public static string ModeForInvoiceSave(MySqlTransaction transaction, int invoiceId, bool planResolved)
        {
            // The same guard as in CurrentModeForPosting is needed here, because the per-invoice
            // lookup below uses the connection before that method is reached.
            if (transaction == null || transaction.Connection == null)
            {
                throw new InvalidOperationException("لا توجد معاملة فعّالة لقراءة سياسة إطفاء فوائد الأقساط.");
            }

            // The per-invoice choice is consulted only when the caller has not resolved the plan
            // and the invoice id is positive. Ids of zero or less, and resolved plans, go straight
            // to the global policy.
            if (!planResolved && invoiceId > 0)
            {
                string perInvoice;
                try
                {
                    // Only a pending plan counts, so a cancelled plan for the same invoice no
                    // longer decides the mode. LIMIT 1 takes a single row if several pending plans
                    // exist.
                    const string sql =
                        "SELECT amortization_mode FROM installment_interest_amortization_plans " +
                        "WHERE inv_id = @id AND status = '" + StatusPending + "' LIMIT 1";

                    using (MySqlCommand command = new MySqlCommand(sql, transaction.Connection, transaction))
                    {
                        command.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int32) { Value = invoiceId });
                        object value = command.ExecuteScalar();
                        perInvoice = value == null || value == DBNull.Value ? null : Convert.ToString(value);
                    }
                }
                catch (MySqlException ex) when (ex.Number == 1146)
                {
                    perInvoice = null; // الجدول غير متوفر بعد.
                }
                catch (Exception ex)
                {
                    // Any other failure aborts the invoice save with a user-facing error instead
                    // of choosing a mode.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.ModeForInvoiceSave", null, "amortization_plans", "قراءة سياسة الفاتورة من الخطة القائمة.", null, null, null, MelroliaErrorSeverity.Error);
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "تعذر اختيار سياسة القيد المحاسبي للفاتورة — لم تُحفظ ولم يُرحَّل شيء." + Environment.NewLine +
                        "تفاصيل تطويرية:", ex));
                }

                // A non-empty stored mode wins and is normalized like the setting: Deferred in any
                // case becomes ModeDeferred, and any other text becomes ModeImmediate. An empty or
                // whitespace value counts as no choice.
                if (!string.IsNullOrWhiteSpace(perInvoice))
                {
                    return string.Equals(perInvoice.Trim(), ModeDeferred, StringComparison.OrdinalIgnoreCase)
                        ? ModeDeferred
                        : ModeImmediate;
                }
            }

            // The fallback reads and pins the global policy for this transaction, so a later
            // CurrentModeForPosting call on the same transaction returns the same value.
            return CurrentModeForPosting(transaction);
        }

        /// <summary>
        /// Produces display text for a mode. The match is exact and case-sensitive, so only the
        /// canonical ModeDeferred string gets the deferred label; every other value, null included,
        /// gets the full-interest label.
        /// </summary>
        public static string ModeLabel(string mode)
        {
            return string.Equals(mode, ModeDeferred, StringComparison.Ordinal)
                ? "تأجيل تحرير الفوائد (خيار E)"
                : "فائدة كاملة عند الفاتورة";
        }

        /// <summary>
        /// يولّد جدول إطفاء الفوائد المؤجلة داخل معاملة الترحيل،
        /// من تدفقات الأقساط إن أمكن وإلا بالجدول الشهري.
        /// </summary>
        public static void GenerateScheduleInTransaction(MySqlTransaction transaction, int planId,
            decimal interestBC, int monthsCount, DateTime invoiceDate, string recognitionSnapshot,
            IList<InstallmentInterestAmortizationRules.Flow> flows = null)
        {
            if (transaction == null)
            {
                throw new InvalidOperationException("لا توجد معاملة فعّالة لتوليد جدول الإطفاء.");
            }

            // Returns silently when there is nothing to schedule: a plan id of zero or less, a
            // snapshot that is not exactly ModeDeferred (case-sensitive), zero or negative
            // interest, or no months. The caller gets no signal in these cases.
            if (planId <= 0 || recognitionSnapshot != ModeDeferred || interestBC <= 0m || monthsCount <= 0)
            {
                return;
            }

            // التوزيع حسب تدفقات الأقساط، وعند تعذّره يُستخدم الجدول الشهري.
            List<InstallmentInterestAmortizationRules.Slice> slices = null;
            // The effective-interest split is tried only when installment flows are supplied. When
            // it returns false, its out value is discarded and a warning is logged; null or empty
            // flows go to the monthly path without a warning.
            if (flows != null && flows.Count > 0 &&
                !InstallmentInterestAmortizationRules.TryBuildEffectiveInterestSchedule(
                    interestBC, flows, invoiceDate, out slices))
            {
                slices = null;
                MelroliaErrorHandling.LogWarning(
                    "جدول فوائد " + planId.ToString(CultureInfo.InvariantCulture) +
                    ": تعذّرت قسمة فوائد " + interestBC.ToString("0.###", CultureInfo.InvariantCulture) +
                    " على " + flows.Count.ToString(CultureInfo.InvariantCulture) +
                    " قسطاً — يُستخدم الجدول الشهري.",
                    MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.GenerateScheduleInTransaction",
                    null, "amortization_plans", "توليد جدول إطفاء فوائد الأقساط.", null, null, null);
            }

            if (slices == null)
            {
                // The monthly fallback passes interestBC, monthsCount and the first day of the
                // invoice's month to BuildSchedule, so the invoice's day of month does not move
                // the start.
                slices = InstallmentInterestAmortizationRules.BuildSchedule(interestBC, monthsCount, new DateTime(invoiceDate.Year, invoiceDate.Month, 1));
            }
            // Runs one INSERT per slice, all on the caller's transaction, and every slice starts
            // as pending. After that, a slice changes only through PostPeriod, CancelRun or the
            // cancel methods.
            foreach (InstallmentInterestAmortizationRules.Slice slice in slices)
            {
                const string insertSql =
                    "INSERT INTO installment_interest_amortization_schedule " +
                    "(plan_id, seq_no, period_year, period_month, amount_bc, status) " +
                    "VALUES (@pid, @seq, @y, @m, @amt, @status)";

                using (MySqlCommand command = new MySqlCommand(insertSql, transaction.Connection, transaction))
                {
                    command.Parameters.Add(new MySqlParameter("@pid", MySqlDbType.Int32) { Value = planId });
                    command.Parameters.Add(new MySqlParameter("@seq", MySqlDbType.Int32) { Value = slice.SeqNo });
                    command.Parameters.Add(new MySqlParameter("@y", MySqlDbType.Int16) { Value = slice.Year });
                    command.Parameters.Add(new MySqlParameter("@m", MySqlDbType.Byte) { Value = slice.Month });
                    command.Parameters.Add(new MySqlParameter("@amt", MySqlDbType.Decimal) { Value = slice.AmountBC });
                    command.Parameters.Add(new MySqlParameter("@status", MySqlDbType.VarChar) { Value = StatusPending });
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Holds one pending slice joined with its plan, as loaded by BuildPreview. AmortID
        /// identifies the schedule row that PostPeriod later updates by id and status.
        /// </summary>
        public sealed class AmortizationLine
        {
            public long AmortID;
            public int PlanID;
            public int InvoiceID;
            public string InvoiceCode = string.Empty;
            public string AccName = string.Empty;
            public int PeriodYear;
            public int PeriodMonth;
            public decimal AmountBC;
            /// <summary>
            /// Builds the label through the shared rules helper; the journal line text and the lock
            /// notes in BuildPreview both use it.
            /// </summary>
            public string PeriodText
            {
                get { return InstallmentInterestAmortizationRules.PeriodLabel(PeriodYear, PeriodMonth); }
            }
        }

        /// <summary>
        /// Result of BuildPreview. CanPost stays false unless every check passes, and BlockReason
        /// then holds the first failing reason. CutoffMonthEnd starts at the requested month's last
        /// day, may be pulled back to a guard's period start, and becomes the date PostPeriod gives
        /// its entry.
        /// </summary>
        public sealed class AmortizationPreview
        {
            public List<AmortizationLine> Lines = new List<AmortizationLine>();
            public decimal Total;
            public bool CanPost;
            public string BlockReason;
            public DateTime CutoffMonthEnd;
        }

        /// <summary>
        /// يبني معاينة إطفاء فترة: جميع الشرائح المعلقة المستحقة حتى نهاية الفترة،
        /// مع فحص انتقال السنة المالية وأقفال الترحيل.
        /// </summary>
        public static AmortizationPreview BuildPreview(int year, int month)
        {
            // The month end is the first of the next month minus one day. For month 2 of a leap
            // year this gives day 29, and for month 12 it gives day 31, with AddMonths handling
            // the year change.
            DateTime periodStart = new DateTime(year, month, 1);
            DateTime periodEnd = periodStart.AddMonths(1).AddDays(-1);
            AmortizationPreview preview = new AmortizationPreview { CutoffMonthEnd = periodEnd };

            try
            {
                // BuildPreview reads through its own DatabaseAccess outside any transaction, so
                // PostPeriod re-checks locks and slice statuses inside its own transaction.
                DatabaseAccess db = new DatabaseAccess();

                // حماية انتقال السنة المالية داخل الفترة.
                const string guardSql =
                    "SELECT ran_on AS start_date, period_start_date AS end_date, " +
                    "COALESCE(was_carried_forward, 0) AS was_carried_forward, unlock_reason AS reason " +
                    "FROM melrolia_fiscal_period_transition_guards " +
                    "WHERE period_start_date BETWEEN @periodStart AND @periodEnd LIMIT 1";
                // Looks for a transition guard whose period_start_date falls inside the requested
                // month. The aliases map ran_on to start_date and period_start_date to end_date,
                // and the code below reads the row by those aliases.
                DataTable guardTable = db.GetData(guardSql,
                    new MySqlParameter("@periodStart", MySqlDbType.Date) { Value = periodStart },
                    new MySqlParameter("@periodEnd", MySqlDbType.Date) { Value = periodEnd });
                DateTime? guardedFrom = null;
                bool wasCarriedForward = false;
                string unlockReason = string.Empty;
                if (guardTable != null && guardTable.Rows.Count > 0)
                {
                    DataRow guardRow = guardTable.Rows[0];
                    // Only the first guard row is used. guardPeriodStart comes from the end_date
                    // alias and guardedFrom from the start_date alias.
                    DateTime guardPeriodStart = Convert.ToDateTime(guardRow["end_date"]).Date;
                    guardedFrom = Convert.ToDateTime(guardRow["start_date"]).Date;
                    wasCarriedForward = Convert.ToInt32(guardRow["was_carried_forward"]) != 0;
                    unlockReason = Convert.ToString(guardRow["reason"]) ?? string.Empty;

                    // Pulls the cutoff back to the guard's period start when that date lies inside
                    // the month and before its last day. For example, a guard period start on day
                    // 10 of the requested month makes CutoffMonthEnd day 10, and the entry is
                    // dated there.
                    if (guardPeriodStart < preview.CutoffMonthEnd && guardPeriodStart >= periodStart)
                    {
                        preview.CutoffMonthEnd = guardPeriodStart;
                    }
                }

                // This picks every pending slice up to and including the requested month, not only
                // that month, so skipped months are caught up in one run. The parameter is the same
                // year*12+month key as the SQL expression. For example, month 12 of year Y gives
                // Y*12+12, which sorts below month 1 of year Y+1 at Y*12+13.
                const string sql =
                    "SELECT s.amort_id, s.plan_id, s.seq_no, s.period_year, s.period_month, s.amount_bc, " +
                    "p.inv_id, p.inv_code, p.cus_id, p.acc_name " +
                    "FROM installment_interest_amortization_schedule s " +
                    "INNER JOIN installment_interest_amortization_plans p ON p.plan_id = s.plan_id " +
                    "WHERE p.status = @pending AND p.amortization_mode = @mode AND s.status = @pending " +
                    "AND (s.period_year * 12 + s.period_month) <= @periodKey " +
                    "ORDER BY s.period_year, s.period_month, p.inv_id, s.seq_no";

                // Both the plan and the slice must be pending, and the plan must be deferred, so
                // slices of cancelled or immediate plans never appear. Rows come in period order,
                // then by invoice id and slice number.
                DataTable table = db.GetData(sql,
                    new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending },
                    new MySqlParameter("@mode", MySqlDbType.VarChar) { Value = ModeDeferred },
                    new MySqlParameter("@periodKey", MySqlDbType.Int32) { Value = year * 12 + month });

                foreach (DataRow row in table.Rows)
                {
                    preview.Lines.Add(new AmortizationLine
                    {
                        AmortID = Convert.ToInt64(row["amort_id"]),
                        PlanID = Convert.ToInt32(row["plan_id"]),
                        InvoiceID = Convert.ToInt32(row["inv_id"]),
                        InvoiceCode = Convert.ToString(row["inv_code"]),
                        AccName = Convert.ToString(row["acc_name"]),
                        PeriodYear = Convert.ToInt32(row["period_year"]),
                        PeriodMonth = Convert.ToInt32(row["period_month"]),
                        AmountBC = Convert.ToDecimal(row["amount_bc"])
                    });
                }

                // The total is rounded to three decimals, half away from zero. The lines keep
                // their stored amounts, and the journal rows are built from those line amounts.
                preview.Total = Math.Round(preview.Lines.Sum(l => l.AmountBC), 3, MidpointRounding.AwayFromZero);

                // Checks run in a fixed order and the first failure returns: no slices, a
                // non-positive total, no guard row, a carried-forward year, a locked cutoff date,
                // then manual locks. Each early return leaves CanPost false.
                if (preview.Lines.Count == 0)
                {
                    preview.BlockReason = "لا توجد شرائح مستحقة في فترة " + InstallmentInterestAmortizationRules.PeriodLabel(year, month) + ".";
                    return preview;
                }

                if (preview.Total <= 0m)
                {
                    preview.BlockReason = "إجمالي الإطفاء المستحق يساوي صفراً.";
                    return preview;
                }

                // A missing guard row is read as the period not yet opened for work, even when due
                // slices exist.
                if (guardTable == null || guardTable.Rows.Count == 0)
                {
                    preview.BlockReason = string.Format(
                        "توجد شرائح مستحقة لكن الفترة {0:yyyy/MM/dd} لم يُفتح فيها العمل بعد.\r\n" +
                        "لم يُرحَّل شيء — لتحرير هذه الفوائد ادخل فترة {0:yyyy/MM/dd}، ابدأ العمل، ثم أعد الترحيل.",
                        preview.CutoffMonthEnd);
                    return preview;
                }

                // The guard row's unlock_reason is shown to the user as part of the
                // carried-forward block message.
                if (wasCarriedForward)
                {
                    preview.BlockReason = "السنة مرحّلة رصيداً (ترحيل أول المدة): " + unlockReason +
                                          "\r\nلم يُرحَّل شيء — لا ترحيل في سنة مرحّلة إلا بعد فتح سنة مالية جديدة بعده.";
                    return preview;
                }

                try
                {
                    // No transaction is passed, so this check runs outside any transaction. A
                    // PostingPeriodLockedException becomes the block reason, while any other
                    // exception reaches the outer catch.
                    MelroliaPostingLockService.EnsureDateNotLocked(preview.CutoffMonthEnd, null);
                }
                catch (PostingPeriodLockedException lockEx)
                {
                    preview.BlockReason = lockEx.Message;
                    return preview;
                }

                // Loads every active lock once, then compares each lock with each slice month in
                // memory.
                DataTable locks = db.GetData(
                    "SELECT start_date, end_date, lock_type AS reason FROM melrolia_posting_locks WHERE active = 1",
                    null);
                if (locks != null && locks.Rows.Count > 0)
                {
                    List<string> blockedNotes = new List<string>();
                    foreach (AmortizationLine line in preview.Lines)
                    {
                        DateTime lineStart = new DateTime(line.PeriodYear, line.PeriodMonth, 1);
                        DateTime lineEnd = lineStart.AddMonths(1).AddDays(-1);

                        // Slices whose month ends on or after the guard's ran_on date are skipped,
                        // so only months lying wholly before it are compared with manual locks.
                        if (guardedFrom.HasValue && lineEnd >= guardedFrom.Value)
                        {
                            continue;
                        }

                        foreach (DataRow lockRow in locks.Rows)
                        {
                            DateTime lockStart = Convert.ToDateTime(lockRow["start_date"]).Date;
                            DateTime lockEnd = Convert.ToDateTime(lockRow["end_date"]).Date;
                            // This is a closed-interval overlap test: the slice month and the lock
                            // range share at least one day. A slice for month 4 (days 1–30)
                            // overlaps a lock from day 15 of month 4 to day 5 of month 5, but not
                            // a lock that ends on day 31 of month 3.
                            if (lineStart <= lockEnd && lineEnd >= lockStart)
                            {
                                string note = line.PeriodText + " - " + Convert.ToString(lockRow["reason"]);
                                // Identical month-and-reason notes are kept once. The break stops
                                // at the first overlapping lock, so each slice adds at most one
                                // note.
                                if (!blockedNotes.Contains(note))
                                {
                                    blockedNotes.Add(note);
                                }

                                break;
                            }
                        }
                    }

                    // At most five notes are listed, followed by an ellipsis when there are more.
                    if (blockedNotes.Count > 0)
                    {
                        preview.BlockReason = "فترات مقفولة يدوياً تحوي شرائح مستحقة: " +
                                              string.Join("، ", blockedNotes.Take(5)) +
                                              (blockedNotes.Count > 5 ? "…" : string.Empty) +
                                              ".\r\nافتح الفترة وابدأ العمل ثم أعد الترحيل." + Environment.NewLine +
                                              "لم يُرحَّل شيء.";
                        return preview;
                    }
                }

                // Reached only after every check above has passed.
                preview.CanPost = true;
            }
            catch (Exception ex)
            {
                // Any unexpected failure, such as a conversion error on a row, becomes a block
                // reason instead of an exception, so callers must check CanPost instead of relying
                // on a throw.
                preview.BlockReason = "تعذر تحميل المعاينة — لم يُرحَّل شيء.\r\n" +
                                      "امسح وأعد تحميل الشبكة أو أعد تشغيل البرنامج.\r\n" +
                                      "تفاصيل تطويرية: " +
                                      MelroliaErrorHandling.ToUserFriendlyMessage(ex, "تحميل معاينة إطفاء الفوائد", MelroliaErrorCategory.Accounting);
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.BuildPreview", null, "melrolia_journal_register_head", "بناء معاينة إطفاء فوائد الأقساط.", null, null, null, MelroliaErrorSeverity.Error);
            }

            return preview;
        }

        /// <summary>
        /// Outcome of PostPeriod, CancelPlanAndRecognizeRemainder and CancelRun. These methods
        /// return failures instead of throwing them: Success stays false and Message carries the
        /// reason. RegHeadID and RegHeadCode identify the saved entry, or the reversal entry for
        /// CancelRun.
        /// </summary>
        public sealed class PostResult
        {
            public bool Success;
            public int RegHeadID;
            public string RegHeadCode = string.Empty;
            public string Message = string.Empty;
        }

        /// <summary>
        /// يُرحّل إطفاء فترة بقيد واحد: مدين حساب الفوائد المؤجلة ودائن إيراد الفوائد،
        /// ويعلّم الشرائح مطفأة، تحت قفل النظام.
        /// </summary>
        public static PostResult PostPeriod(int year, int month, int userId)
        {
            PostResult result = new PostResult();

            try
            {
                // regDb is the Regs object's own DatabaseAccess, so the lock, SaveManualReg and
                // the slice updates all go through one instance.
                Regs reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;

                regDb.InConnection(delegate
                {
                    // GET_LOCK waits up to 30 seconds and returns 1 on success, 0 on timeout and
                    // NULL on error. Any result other than 1 stops before anything is read or
                    // written. CancelRun uses the same lock name, so a run and a reversal wait for
                    // each other.
                    object lockValue = regDb.ExecuteScalar(
                        "SELECT GET_LOCK(@lockName, 30)",
                        new MySqlParameter("@lockName", MySqlDbType.VarChar) { Value = AccountsCenter.SaveLockName });
                    if (lockValue == null || lockValue == DBNull.Value || Convert.ToInt32(lockValue) != 1)
                    {
                        result.Message = "تعذر الحصول على قفل النظام بسبب سجل مشغول. أعد المحاولة بعد لحظات.";
                        return;
                    }

                    try
                    {
                        // The preview is rebuilt after the lock is taken, so its slices and checks
                        // reflect the state left by any run that held the lock before.
                        AmortizationPreview preview = BuildPreview(year, month);
                        if (!preview.CanPost)
                        {
                            result.Message = preview.BlockReason ?? "لا توجد شرائح مستحقة للإطفاء في هذه الفترة.";
                            return;
                        }

                        // Both account mappings must exist before anything is built. A missing one
                        // throws its message, which the outer catch turns into Message.
                        int deferredAccountId = GetMappedAccountId(DeferredRuleKey, DeferredAccountMissingMessage);
                        int incomeAccountId = GetMappedAccountId(IncomeRuleKey, IncomeAccountMissingMessage);

                        FiscalYear fiscalYear = new FiscalYear();
                        // Finds or opens the fiscal year for the cutoff date and checks the lock
                        // on that date again. The lock is checked once more inside the
                        // transaction.
                        int fiscalYearId = fiscalYear.EnsureOpenYearForDate(preview.CutoffMonthEnd);
                        MelroliaPostingLockService.EnsureDateNotLocked(preview.CutoffMonthEnd, null);

                        // The entry is dated on CutoffMonthEnd, which may be earlier than the
                        // month end when a guard pulled it back. The notes record that date, the
                        // number of distinct plans and the number of slices.
                        reg.RegHeadType = 6;
                        reg.CreatedDate = preview.CutoffMonthEnd;
                        reg.FiscalYearID = fiscalYearId;
                        reg.UserID = userId;
                        reg.RegHeadStatus = "مرحل";
                        reg.RegHeadNotes = "إطفاء شهري لفوائد الأقساط (تأجيل التحرير) لفترة " +
                                           preview.CutoffMonthEnd.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) +
                                           " — تاريخ القيد: " + preview.CutoffMonthEnd.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) +
                                           " — عدد الخطط: " + preview.Lines.Select(l => l.PlanID).Distinct().Count().ToString() +
                                           " — عدد الشرائح: " + preview.Lines.Count.ToString();
                        reg.InitializeDetailsTable();

                        // Each slice produces a debit row on the deferred account and a credit row
                        // on the income account for the same amount, so serials come in pairs and
                        // the entry balances line by line. For example, three slices give serials
                        // 1 to 6. Rows follow year, month, then invoice code in ordinal order.
                        int lineNumber = 1;
                        foreach (AmortizationLine line in preview.Lines
                            .OrderBy(l => l.PeriodYear)
                            .ThenBy(l => l.PeriodMonth)
                            .ThenBy(l => l.InvoiceCode, StringComparer.Ordinal))
                        {
                            DataRow debitRow = reg.Dt_Details.NewRow();
                            // The debit row carries the amount in det_reverse with det_value at
                            // zero, and the credit row mirrors this. GetClosedPeriodMitigationBC
                            // reads the same two columns.
                            debitRow["det_accid"] = deferredAccountId;
                            debitRow["det_reverse"] = line.AmountBC;
                            debitRow["det_value"] = 0m;
                            debitRow["det_info"] = "إطفاء فائدة مؤجلة - فاتورة " + line.InvoiceCode + " - " + line.AccName + " - " + line.PeriodText;
                            debitRow["det_dc"] = JournalStatementClass.Detail;
                            debitRow["det_serial"] = lineNumber++;
                            debitRow["det_refnumber"] = line.InvoiceCode;
                            debitRow["cos_id"] = 0;
                            reg.Dt_Details.Rows.Add(debitRow);

                            DataRow creditRow = reg.Dt_Details.NewRow();
                            creditRow["det_accid"] = incomeAccountId;
                            creditRow["det_reverse"] = 0m;
                            creditRow["det_value"] = line.AmountBC;
                            creditRow["det_info"] = "تحرير إيراد فوائد أقساط - فاتورة " + line.InvoiceCode + " - " + line.PeriodText;
                            creditRow["det_dc"] = JournalStatementClass.Detail;
                            creditRow["det_serial"] = lineNumber++;
                            creditRow["det_refnumber"] = line.InvoiceCode;
                            creditRow["cos_id"] = 0;
                            reg.Dt_Details.Rows.Add(creditRow);
                        }

                        // Inside the transaction, the lock is re-checked on the ambient
                        // transaction, the entry is saved, and then each slice is marked amortized
                        // with the new id. The slice updates must follow SaveManualReg, because
                        // reg.RegHeadID is read only after the save.
                        regDb.InTransaction(() =>
                        {
                            // إعادة فحص القفل داخل المعاملة.
                            MelroliaPostingLockService.EnsureDateNotLocked(preview.CutoffMonthEnd, regDb.CurrentAmbientTransaction);

                            reg.SaveManualReg(false);

                            foreach (AmortizationLine line in preview.Lines)
                            {
                                // The status = pending condition works as a compare-and-set: a
                                // slice already changed by another path matches zero rows.
                                int affected = regDb.ExecuteNonQuery(
                                    "UPDATE installment_interest_amortization_schedule " +
                                    "SET status = @amortized, posted_reg_head_id = @regHeadId, posted_at = NOW(), posted_by = @uid " +
                                    "WHERE amort_id = @id AND status = @pending",
                                    new MySqlParameter("@amortized", MySqlDbType.VarChar) { Value = StatusAmortized },
                                    new MySqlParameter("@regHeadId", MySqlDbType.Int32) { Value = reg.RegHeadID },
                                    new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId },
                                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = line.AmortID },
                                    new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending });

                                // Any count other than one throws out of the InTransaction
                                // delegate before the run is reported as done. The message tells
                                // the user the whole result was undone.
                                if (affected != 1)
                                {
                                    throw new InvalidOperationException("تعذر تعليم شريحة الفاتورة " + line.InvoiceCode + " بوصفها مُطفأة — تم التراجع عن النتيجة كاملة.");
                                }
                            }
                        });

                        // Runs only after InTransaction has returned. The audit record is then
                        // written outside that transaction call.
                        result.Success = true;
                        result.RegHeadID = reg.RegHeadID;
                        result.RegHeadCode = reg.RegHeadCode;
                        result.Message = "تم إطفاء فوائد الأقساط — قيد إطفاء فوائد الأقساط." + Environment.NewLine +
                                         "رقم القيد: " + reg.RegHeadCode + Environment.NewLine +
                                         "عدد الشرائح: " + preview.Lines.Count.ToString() + " — قيمة الإطفاء:" + preview.Total.ToString("0.###") + Environment.NewLine +
                                         "تاريخ القيد: " + preview.CutoffMonthEnd.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

                        new AuditTrailService(regDb).Log(AuditActions.InstallmentInterestAmortizationPosted, "RegHead", Convert.ToString(reg.RegHeadID),
                            "إطفاء فوائد أقساط قيد " + reg.RegHeadCode + " — تاريخ: " + preview.CutoffMonthEnd.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) +
                            " — عدد الشرائح: " + preview.Lines.Count.ToString() + " — قيمة الإطفاء:" + preview.Total.ToString("0.###"),
                            userId, fiscalYearId, null);
                    }
                    finally
                    {
                        // The lock is released in finally on every path after it was acquired,
                        // including the early return for a blocked preview. Release failures of
                        // the two caught types are logged as warnings and not rethrown, so they do
                        // not replace the result.
                        try
                        {
                            regDb.ExecuteScalar("SELECT RELEASE_LOCK(@lockName)", new MySqlParameter("@lockName", MySqlDbType.VarChar) { Value = AccountsCenter.SaveLockName });
                        }
                        catch (MySqlException ex)
                        {
                            LogLockReleaseFailure(ex);
                        }
                        catch (InvalidOperationException ex)
                        {
                            LogLockReleaseFailure(ex);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Converts any failure into Message. Exceptions marked as user-facing validation
                // are not logged; all other exceptions are.
                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "ترحيل إطفاء فوائد الأقساط", MelroliaErrorCategory.Accounting);
                if (!MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.PostPeriod", null, "installment_interest_amortization_schedule", "ترحيل إطفاء فوائد الأقساط", null, null, null, MelroliaErrorSeverity.Error);
                }
            }

            return result;
        }

        /// <summary>
        /// Logs a failed RELEASE_LOCK as a concurrency warning for both PostPeriod and CancelRun.
        /// </summary>
        private static void LogLockReleaseFailure(Exception ex)
        {
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Concurrency, "InstallmentInterestDeferralService", null, "AccountsCenter.SaveLockName", "تحرير قفل النظام بعد العملية", null, null, null, MelroliaErrorSeverity.Warning);
        }

        /// <summary>
        /// يلغي الشرائح المعلقة لخطة داخل معاملة قائمة ويعيد مجموعها.
        /// </summary>
        public static decimal CancelPlanRemainderInTransaction(MySqlTransaction transaction, int planId)
        {
            // Cancels a plan's pending slices on the caller's transaction without writing a
            // journal entry. Returns zero and changes nothing for a null transaction, a plan id of
            // zero or less, or a plan whose pending total is not positive.
            if (transaction == null || planId <= 0)
            {
                return 0m;
            }

            decimal remainder = 0m;
            // The sum and the update use the same plan and pending filter on the caller's
            // transaction, so the returned total matches the cancelled slices unless those rows
            // change between the two statements.
            const string sumSql =
                "SELECT COALESCE(SUM(amount_bc), 0) FROM installment_interest_amortization_schedule " +
                "WHERE plan_id = @pid AND status = @pending";

            using (MySqlCommand command = new MySqlCommand(sumSql, transaction.Connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter("@pid", MySqlDbType.Int32) { Value = planId });
                command.Parameters.Add(new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending });
                object value = command.ExecuteScalar();
                remainder = value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
            }

            // A zero or negative sum leaves every slice untouched, so pending slices that net to
            // zero stay pending.
            if (remainder <= 0m)
            {
                return 0m;
            }

            const string cancelSql =
                "UPDATE installment_interest_amortization_schedule SET status = @cancelled " +
                "WHERE plan_id = @pid AND status = @pending";

            using (MySqlCommand command = new MySqlCommand(cancelSql, transaction.Connection, transaction))
            {
                command.Parameters.Add(new MySqlParameter("@cancelled", MySqlDbType.VarChar) { Value = StatusCancelled });
                command.Parameters.Add(new MySqlParameter("@pid", MySqlDbType.Int32) { Value = planId });
                command.Parameters.Add(new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending });
                command.ExecuteNonQuery();
            }

            // The returned value is rounded to three decimals, half away from zero; pending slices
            // of 10.0005 and 5 sum to 15.0005 and return 15.001. The plan row itself is not
            // changed here.
            return Math.Round(remainder, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Cancels a plan. When the plan is deferred and has a positive pending remainder, it
        /// recognizes that remainder as income in a single two-row entry; otherwise it only marks
        /// the plan cancelled.
        /// </summary>
        public static PostResult CancelPlanAndRecognizeRemainder(long planId, string reason, int userId, DateTime? cancellationDate = null)
        {
            PostResult result = new PostResult();

            try
            {
                Regs reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;

                regDb.InConnection(delegate
                {
                    // Reads the plan row together with its pending remainder, the sum of its
                    // pending slices or zero when there are none. Only the first row is used.
                    DataTable data = regDb.GetData(
                        "SELECT p.plan_id, p.inv_id, p.inv_code, p.cus_id, p.acc_name, p.status, p.amortization_mode, " +
                        "COALESCE((SELECT SUM(s.amount_bc) FROM installment_interest_amortization_schedule s " +
                        "WHERE s.plan_id = p.plan_id AND s.status = @pending), 0) AS remainder_bc, " +
                        "p.inv_date, p.created_at, p.plan_date " +
                        "FROM installment_interest_amortization_plans p WHERE p.plan_id = @pid FOR UPDATE",
                        new MySqlParameter("@pid", MySqlDbType.Int64) { Value = planId },
                        new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending });

                    if (data == null || data.Rows.Count == 0)
                    {
                        result.Message = "الخطة غير موجودة.";
                        return;
                    }

                    DataRow row = data.Rows[0];
                    // Only a pending plan can be cancelled; any other status returns a message and
                    // changes nothing.
                    if (Convert.ToString(row["status"]) != StatusPending)
                    {
                        result.Message = "لا يمكن إلغاء خطة غير نشطة.";
                        return;
                    }

                    decimal remainder = Convert.ToDecimal(row["remainder_bc"]);
                    // Uses an exact, case-sensitive comparison: a stored mode that differs from
                    // ModeDeferred in any way is treated as not deferred, and the plan is only
                    // marked cancelled.
                    bool isDeferred = Convert.ToString(row["amortization_mode"]) == ModeDeferred;
                    string invCode = Convert.ToString(row["inv_code"]);
                    string accName = Convert.ToString(row["acc_name"]);
                    DateTime earliestDate;

                    // Sets the earliest allowed entry date: the invoice date, else created_at,
                    // else plan_date, with only the date part kept.
                    if (row["inv_date"] == DBNull.Value)
                    {
                        earliestDate = row["created_at"] == DBNull.Value
                            ? Convert.ToDateTime(row["plan_date"])
                            : Convert.ToDateTime(row["created_at"]);
                    }
                    else
                    {
                        earliestDate = Convert.ToDateTime(row["inv_date"]);
                    }

                    DateTime invoiceDateOnly = earliestDate.Date;

                    // With no deferred remainder there is nothing to recognize, so only the plan
                    // row is updated, in its own transaction, with no journal entry.
                    if (!isDeferred || remainder <= 0m)
                    {
                        // لا يوجد رصيد مؤجل: فقط وسم الخطة ملغاة.
                        regDb.InTransaction(delegate () { MarkPlanCancelled(regDb, planId, reason); });

                        result.Success = true;
                        result.Message = "تم إلغاء الخطة.";
                        return;
                    }

                    int deferredAccountId = GetMappedAccountId(DeferredRuleKey, DeferredAccountMissingMessage);
                    int incomeAccountId = GetMappedAccountId(IncomeRuleKey, IncomeAccountMissingMessage);

                    FiscalYear fiscalYear = new FiscalYear();
                    // Uses the supplied cancellation date or the fiscal context's default document
                    // date, drops the time, and never goes earlier than the invoice date. A
                    // cancellation date two days before the invoice date is moved to the invoice
                    // date.
                    DateTime entryDate = cancellationDate ?? MelroliaFiscalYearContext.GetDefaultDocumentDate();
                    entryDate = entryDate.Date;

                    if (entryDate < invoiceDateOnly)
                    {
                        entryDate = invoiceDateOnly;
                    }

                    int fiscalYearId = fiscalYear.EnsureOpenYearForDate(entryDate);
                    MelroliaPostingLockService.EnsureDateNotLocked(entryDate, null);

                    // Refuses while any pending slice belongs to a month strictly before the entry
                    // month, because PostPeriod must amortize those first. With an entry in month
                    // 6, a pending slice for month 5 blocks the cancel, while slices for month 6
                    // or later are part of the remainder recognized now.
                    DataTable openSchedule = regDb.GetData(
                        "SELECT period_year, period_month, seq_no FROM installment_interest_amortization_schedule " +
                        "WHERE plan_id = @pid AND status = @pending " +
                        "AND (period_year * 12 + period_month) < (YEAR(@entryDate) * 12 + MONTH(@entryDate)) " +
                        "ORDER BY period_year, period_month, seq_no",
                        new MySqlParameter("@pid", MySqlDbType.Int64) { Value = planId },
                        new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending },
                        new MySqlParameter("@fiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId },
                        new MySqlParameter("@entryDate", MySqlDbType.Date) { Value = entryDate });

                    if (openSchedule != null && openSchedule.Rows.Count > 0)
                    {
                        IEnumerable<string> refs = openSchedule.Rows.Cast<DataRow>()
                            .Select(r => InstallmentInterestAmortizationRules.PeriodLabel(Convert.ToInt32(r["period_year"]), Convert.ToInt32(r["period_month"])) + " - " + Convert.ToString(r["seq_no"]))
                            .Distinct()
                            .Take(5);
                        // Lists at most five month-and-slice-number labels. The error is marked
                        // user-facing, so the outer catch shows it without logging.
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "توجد فترات مفتوحة في الجدول وتحتاج إطفاءً قبل إلغاء الخطة: " + string.Join("، ", refs) + "." + Environment.NewLine +
                            "رحّل إطفاء هذه الفترات ثم أعد المحاولة."));
                    }

                    // Builds a two-row entry dated entryDate: the whole remainder leaves the
                    // deferred account in det_reverse and goes to the income account in det_value,
                    // with serials 1 and 2.
                    reg.RegHeadType = 6;
                    reg.CreatedDate = entryDate;
                    reg.FiscalYearID = fiscalYearId;
                    reg.UserID = userId;
                    reg.RegHeadStatus = "مرحل";
                    reg.RegHeadNotes = "إلغاء خطة فائدة قسط - فاتورة " + invCode + " - رقم الخطة " + planId.ToString(CultureInfo.InvariantCulture);
                    reg.InitializeDetailsTable();

                    DataRow debitRow = reg.Dt_Details.NewRow();
                    debitRow["det_accid"] = deferredAccountId;
                    debitRow["det_reverse"] = remainder;
                    debitRow["det_value"] = 0m;
                    debitRow["det_info"] = "إلغاء خطة فوائد " + invCode + " - " + accName;
                    debitRow["det_dc"] = JournalStatementClass.Detail;
                    debitRow["det_serial"] = 1;
                    debitRow["det_refnumber"] = invCode;
                    debitRow["cos_id"] = 0;
                    reg.Dt_Details.Rows.Add(debitRow);

                    DataRow creditRow = reg.Dt_Details.NewRow();
                    creditRow["det_accid"] = incomeAccountId;
                    creditRow["det_reverse"] = 0m;
                    creditRow["det_value"] = remainder;
                    creditRow["det_info"] = "تحرير إيراد فوائد متبقية عند إلغاء الخطة " + invCode;
                    creditRow["det_dc"] = JournalStatementClass.Detail;
                    creditRow["det_serial"] = 2;
                    creditRow["det_refnumber"] = invCode;
                    creditRow["cos_id"] = 0;
                    reg.Dt_Details.Rows.Add(creditRow);

                    // Inside the transaction, the steps run in order: lock re-check on the ambient
                    // transaction, entry save, every still-pending slice moved to cancelled and
                    // linked to the new entry, then the plan marked cancelled. The plan update
                    // comes last, so it is not reached when an earlier step throws.
                    regDb.InTransaction(delegate ()
                    {
                        MelroliaPostingLockService.EnsureDateNotLocked(entryDate, regDb.CurrentAmbientTransaction);
                        reg.SaveManualReg(false);

                        int affected = regDb.ExecuteNonQuery(
                            "UPDATE installment_interest_amortization_schedule " +
                            "SET status = @cancelled, posted_reg_head_id = @regHeadId, posted_at = NOW(), posted_by = @uid " +
                            "WHERE plan_id = @pid AND status = @pending",
                            new MySqlParameter("@cancelled", MySqlDbType.VarChar) { Value = StatusCancelled },
                            new MySqlParameter("@regHeadId", MySqlDbType.Int32) { Value = reg.RegHeadID },
                            new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId },
                            new MySqlParameter("@pid", MySqlDbType.Int64) { Value = planId },
                            new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending });

                        // At least one pending slice must be updated; zero rows means the slices
                        // changed after the remainder was read, and this throws out of the
                        // transaction.
                        if (affected <= 0)
                        {
                            throw new InvalidOperationException("تعذر تعليم شرائح الخطة المتبقية — تم التراجع عن النتيجة كاملة.");
                        }

                        MarkPlanCancelled(regDb, planId, reason);
                    });

                    // Runs only after the transaction has returned. The audit record below is
                    // written outside it.
                    result.Success = true;
                    result.RegHeadID = reg.RegHeadID;
                    result.RegHeadCode = reg.RegHeadCode;
                    result.Message = "تم إلغاء الخطة وترحيل فوائد العائد عن الأقساط المتبقية." + Environment.NewLine +
                                     "رقم القيد: " + reg.RegHeadCode +
                                     "\r\nمجموع الشرائح المتبقية: " + remainder.ToString("0.###");

                    new AuditTrailService(regDb).Log(AuditActions.InstallmentInterestAmortizationReversed, "AmortPlan", planId.ToString(CultureInfo.InvariantCulture),
                        "إلغاء خطة فائدة قسط " + invCode + " — القيمة " + remainder.ToString("0.###") + " — قيد " + reg.RegHeadCode + " — السبب: " + (reason ?? "—"),
                        userId, fiscalYearId, null);
                });
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "إلغاء خطة فائدة عن قسط", MelroliaErrorCategory.Accounting);
                if (!MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.CancelPlanAndRecognizeRemainder",
                        null, "installment_interest_amortization_plans", "إلغاء خطة فائدة قسط", null, null, null,
                        MelroliaErrorSeverity.Error);
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the plan to cancelled whatever its current status, storing the reason or NULL when
        /// none is given. Exactly one row must change, or it throws, which also stops an enclosing
        /// InTransaction block.
        /// </summary>
        private static void MarkPlanCancelled(DatabaseAccess db, long planId, string reason)
        {
            int affected = db.ExecuteNonQuery(
                "UPDATE installment_interest_amortization_plans SET status = '" + StatusCancelled + "', cancel_reason = @reason " +
                "WHERE plan_id = @pid",
                new MySqlParameter("@reason", MySqlDbType.VarChar) { Value = reason ?? (object)DBNull.Value },
                new MySqlParameter("@pid", MySqlDbType.Int64) { Value = planId });

            if (affected != 1)
            {
                throw new InvalidOperationException("تعذر تعليم الخطة بأنها ملغاة — تم التراجع عن النتيجة كاملة.");
            }
        }

        /// <summary>
        /// Lists posting runs: amortized slices grouped by the entry that posted them, newest 200
        /// heads first, with slice count and total. Runs reversed by CancelRun drop out, because
        /// their slices return to pending and lose posted_reg_head_id.
        /// </summary>
        public static System.Data.DataTable GetRunsHistory()
        {
            const string sql = "SELECT h.reg_head_id, h.reg_head_code, h.reg_date, COUNT(s.amort_id) AS slices_count, " +
                "COALESCE(SUM(s.amount_bc), 0) AS total_bc, h.reg_head_notes " +
                "FROM installment_interest_amortization_schedule s " +
                "INNER JOIN melrolia_journal_register_head h ON h.reg_head_id = s.posted_reg_head_id " +
                "WHERE s.status = @amortized " +
                "GROUP BY h.reg_head_id, h.reg_head_code, h.reg_date, h.reg_head_notes " +
                "ORDER BY h.reg_head_id DESC LIMIT 200";
            return new DatabaseAccess().GetData(sql, new MySqlParameter("@amortized", MySqlDbType.VarChar) { Value = StatusAmortized });
        }

        /// <summary>
        /// Reverses one PostPeriod run with a mirrored reversal entry and returns its slices to
        /// pending, so a later run can post them again. The head id must be positive and the reason
        /// non-blank; both are checked before any database work.
        /// </summary>
        public static PostResult CancelRun(int regHeadId, string reason, int userId)
        {
            PostResult result = new PostResult();

            if (regHeadId <= 0)
            {
                result.Message = "لم يحدد القيد.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                result.Message = "سبب الإلغاء مطلوب.";
                return result;
            }

            try
            {
                Regs reg = new Regs();
                DatabaseAccess regDb = reg.xClsDb;

                regDb.InConnection(delegate
                {
                    // Takes the same named lock as PostPeriod before any reads, so the slice count
                    // below is read while no other holder of that lock can run.
                    object lockValue = regDb.ExecuteScalar(
                        "SELECT GET_LOCK(@lockName, 30)",
                        new MySqlParameter("@lockName", MySqlDbType.VarChar) { Value = AccountsCenter.SaveLockName });

                    if (lockValue == null || lockValue == DBNull.Value || Convert.ToInt32(lockValue) != 1)
                    {
                        result.Message = "تعذر الحصول على قفل النظام بسبب سجل مشغول. أعد المحاولة بعد لحظات.";
                        return;
                    }

                    try
                    {
                        // The inner join on amortized slices means a head with no amortized slices
                        // returns no row. Entries not produced by a run, or already reversed by
                        // CancelRun, are rejected here.
                        DataTable data = regDb.GetData(
                            "SELECT h.reg_head_code, h.reg_date, COUNT(s.amort_id) AS slices_count, " +
                            "COALESCE(SUM(s.amount_bc), 0) AS total_bc " +
                            "FROM melrolia_journal_register_head h " +
                            "INNER JOIN installment_interest_amortization_schedule s ON s.posted_reg_head_id = h.reg_head_id AND s.status = @amortized " +
                            "WHERE h.reg_head_id = @id GROUP BY h.reg_head_id, h.reg_head_code, h.reg_date",
                            new MySqlParameter("@id", MySqlDbType.Int32) { Value = regHeadId },
                            new MySqlParameter("@amortized", MySqlDbType.VarChar) { Value = StatusAmortized });

                        if (data == null || data.Rows.Count == 0)
                        {
                            result.Message = "لم يعثر على قيد إطفاء فوائد بهذا المعرف.";
                            return;
                        }

                        DataRow row = data.Rows[0];

                        int expectedSlices = Convert.ToInt32(row["slices_count"]);
                        decimal amount = Convert.ToDecimal(row["total_bc"]);
                        string regCode = Convert.ToString(row["reg_head_code"]);
                        DateTime regDate = Convert.ToDateTime(row["reg_date"]);

                        if (expectedSlices <= 0)
                        {
                            result.Message = "تعذر تحديد عدد الشرائح المرتبطة بهذا القيد.";
                            return;
                        }

                        // Stops the cancel when a reversal already exists for this head, even if
                        // its slices still show as amortized.
                        string priorReversal = new ReversalEntryService().FindExistingReversalCode(regHeadId);
                        if (!string.IsNullOrWhiteSpace(priorReversal))
                        {
                            result.Message = "هذا القيد مُلغى مسبقاً بقيد " + priorReversal + ". لا يمكن إلغاء البند مرتين.";
                            return;
                        }

                        // Resolves the fiscal year for the original entry's date; this id is used
                        // only for the audit record.
                        int fyId = new FiscalYear().EnsureOpenYearForDate(regDate);

                        string generatedReversalCode = string.Empty;
                        int generatedReversalId = 0;
                        regDb.InTransaction(delegate ()
                        {
                            // The ambient transaction is passed explicitly to
                            // PostReversalMirrored, so the reversal entry and the slice reset run
                            // in one transaction. Without an ambient transaction the block throws
                            // before posting anything.
                            MySqlTransaction ambientTransaction = regDb.CurrentAmbientTransaction;

                            if (ambientTransaction == null)
                            {
                                throw new InvalidOperationException(
                                    "عملية الإلغاء تشغّل خارج المعاملة الأساسية — تم التراجع بلا إتمام.");
                            }

                            int reversalRegHeadId = new ReversalEntryService().PostReversalMirrored(
                                regHeadId, userId,
                                "إلغاء بند فوائد الأقساط — " + reason.Trim(),
                                ambientTransaction,
                                out string storedReversalCode, false, null);
                            generatedReversalId = reversalRegHeadId;
                            generatedReversalCode = storedReversalCode;

                            // Resets exactly the slices posted by this head: status goes back to
                            // pending, the posting fields are cleared, and reversed_reg_code keeps
                            // the original entry's code. Clearing posted_reg_head_id is what
                            // removes the run from GetRunsHistory.
                            int affected = regDb.ExecuteNonQuery(
                                "UPDATE installment_interest_amortization_schedule SET status = @pending, " +
                                "posted_reg_head_id = NULL, posted_at = NULL, posted_by = NULL, reversed_reg_code = @regCode " +
                                "WHERE posted_reg_head_id = @id AND status = @amortized",
                                new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending },
                                new MySqlParameter("@amortized", MySqlDbType.VarChar) { Value = StatusAmortized },
                                new MySqlParameter("@id", MySqlDbType.Int32) { Value = regHeadId },
                                new MySqlParameter("@regCode", MySqlDbType.VarChar) { Value = regCode });

                            // The updated count must equal the count read before the transaction.
                            // If 4 slices were counted but only 3 still match, the throw abandons
                            // the reversal.
                            if (affected != expectedSlices)
                            {
                                throw new InvalidOperationException("تعذر إعادة شرائح القيد إلى حالة معلق " +
                                    "(المتوقع " + expectedSlices.ToString() + "، الفعلي " + affected.ToString() +
                                    ") — تم التراجع عن النتيجة كاملة.");
                            }
                        });

                        // On success, RegHeadID and RegHeadCode describe the reversal entry, not
                        // the cancelled run.
                        result.Success = true;
                        result.RegHeadID = generatedReversalId;
                        result.RegHeadCode = generatedReversalCode;
                        result.Message = "تم إلغاء بند الفائدة بعكس مرحّل." + Environment.NewLine +
                                         "قيد العكس: " + generatedReversalCode + Environment.NewLine +
                                         "شرائح أُعيدت إلى حالة معلق: " + expectedSlices.ToString() + " — قيمتها: " + amount.ToString("0.###") + ".";

                        new AuditTrailService(regDb).Log(AuditActions.InstallmentInterestAmortizationRunCancelled, "RegHead", Convert.ToString(regHeadId),
                            "إلغاء بند فوائد أقساط " + regCode + " بقيد عكسي " + generatedReversalCode + " — عدد الشرائح: " + expectedSlices.ToString() + " — قيمة الإطفاء:" + amount.ToString("0.###") + " — السبب: " + reason.Trim(),
                            userId, fyId, null);
                    }
                    finally
                    {
                        try
                        {
                            regDb.ExecuteScalar("SELECT RELEASE_LOCK(@lockName)", new MySqlParameter("@lockName", MySqlDbType.VarChar) { Value = AccountsCenter.SaveLockName });
                        }
                        catch (MySqlException ex)
                        {
                            LogLockReleaseFailure(ex);
                        }
                        catch (InvalidOperationException ex)
                        {
                            LogLockReleaseFailure(ex);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "إلغاء بند فوائد الأقساط", MelroliaErrorCategory.Accounting);
                if (!MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.CancelRun", null, "melrolia_journal_register_head", "إلغاء بند فوائد الأقساط", null, null, null, MelroliaErrorSeverity.Error);
                }
            }

            return result;
        }

        /// <summary>
        /// المبلغ النظري لرصيد الفوائد المؤجلة: مجموع أقساط الجدول في الخطط النشطة.
        /// </summary>
        public static decimal ExpectedDeferredBalance()
        {
            // Sums only the pending slices of pending deferred plans; immediate or cancelled plans
            // and amortized or cancelled slices are left out. The result is rounded to three
            // decimals and is zero when nothing matches.
            object value = new DatabaseAccess().ExecuteScalar(
                "SELECT COALESCE(SUM(s.amount_bc), 0) FROM installment_interest_amortization_plans p " +
                "INNER JOIN installment_interest_amortization_schedule s ON s.plan_id = p.plan_id " +
                "WHERE p.status = @pending AND p.amortization_mode = @mode AND s.status = @pending",
                new MySqlParameter("@pending", MySqlDbType.VarChar) { Value = StatusPending },
                new MySqlParameter("@mode", MySqlDbType.VarChar) { Value = ModeDeferred });

            return value == null || value == DBNull.Value
                ? 0m
                : Math.Round(Convert.ToDecimal(value), 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Holds the account id with its reference code and name. Display joins them with a dash,
        /// so an account row that was not found shows only " — ".
        /// </summary>
        public sealed class DeferredAccountInfo
        {
            public int AccountID;
            public string AccountCode = string.Empty;
            public string AccountName = string.Empty;
            public string Display { get { return AccountCode + " — " + AccountName; } }
        }

        public static DeferredAccountInfo GetDeferredAccount()
        {
            // Throws the missing-mapping message when no rule row exists or the row holds an id of
            // zero or less.
            int accountId = GetMappedAccountId(
                DeferredRuleKey,
                DeferredAccountMissingMessage);

            DataTable table = new DatabaseAccess().GetData(
                "SELECT ac_id, ac_ref_code, ac_name FROM melrolia_accounts WHERE ac_id = @id LIMIT 1",
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = accountId });

            DeferredAccountInfo info = new DeferredAccountInfo { AccountID = accountId };
            // A mapped id with no matching account row still returns info carrying the id, with
            // empty code and name.
            if (table != null && table.Rows.Count > 0)
            {
                info.AccountCode = Convert.ToString(table.Rows[0]["ac_ref_code"]);
                info.AccountName = Convert.ToString(table.Rows[0]["ac_name"]);
            }

            return info;
        }

        /// <summary>
        /// نتيجة التحقق من اتساق رصيد حساب الفوائد المؤجلة مع جدول الإطفاء.
        /// </summary>
        public sealed class GovernanceCheck
        {
            /// <summary>
            /// Resolved is true only after all three amounts have been read. When it is false,
            /// BlockReason explains why and the amounts carry no meaning.
            /// </summary>
            public bool Resolved;
            public DeferredAccountInfo Account = null;
            public decimal ExpectedBC;       // مجموع الجدول في الخطط النشطة
            public decimal LedgerBC;          // رصيد حساب الفوائد المؤجلة
            public decimal ClosedPortionBC;   // حركة القيود الختامية على الحساب
            public string BlockReason = string.Empty;

            /// <summary>ledger - expected (+ surplus / - deficit).</summary>
            public decimal Difference
            {
                // Ledger 100 against schedule 120 gives −20, a deficit.
                get { return Math.Round(LedgerBC - ExpectedBC, 3, MidpointRounding.AwayFromZero); }
            }

            public bool IsMatched
            {
                // Both amounts are already rounded to three decimals, so Difference is a multiple
                // of 0.001 and the 0.0005 tolerance requires it to be exactly zero.
                get { return Resolved && Math.Abs(Difference) < 0.0005m; }
            }

            public bool DifferenceExplainedByClosedEntries
            {
                get
                {
                    // Applies only to a mismatch with a non-zero closing movement that cancels it.
                    // Ledger 100 and schedule 120 give a Difference of −20, and a closing movement
                    // of 20 gives −20 + 20 = 0, so the gap is explained.
                    return Resolved && !IsMatched && ClosedPortionBC != 0m &&
                           Math.Abs(Difference + ClosedPortionBC) < 0.0005m;
                }
            }

            /// <summary>
            /// Returns one of four texts, checked in order: the block reason (or a generic title)
            /// when unresolved, a match line, the figures with the partial-match note, or the
            /// figures with the unexplained-difference note.
            /// </summary>
            public string Explain()
            {
                if (!Resolved)
                {
                    return string.IsNullOrWhiteSpace(BlockReason)
                        ? "التحقق من توافق فوائد الأقساط المؤجلة"
                        : BlockReason;
                }

                string accountText = Account == null ? "—" : Account.Display;
                if (IsMatched)
                {
                    return "رصيد الحساب " + accountText + " متطابق مع الجدول: " +
                           LedgerBC.ToString("0.###", CultureInfo.InvariantCulture) + " = " +
                           ExpectedBC.ToString("0.###", CultureInfo.InvariantCulture) + ".";
                }

                string text =
                    "رصيد الحساب " + accountText + ": " +
                    LedgerBC.ToString("0.###", CultureInfo.InvariantCulture) +
                    " | جدول الإطفاء: " + ExpectedBC.ToString("0.###", CultureInfo.InvariantCulture) +
                    " | الفرق: " + Difference.ToString("0.###", CultureInfo.InvariantCulture) + ".";

                if (DifferenceExplainedByClosedEntries)
                {
                    return text + Environment.NewLine +
                           "مطابق جزئياً: " + ClosedPortionBC.ToString("0.###", CultureInfo.InvariantCulture) +
                           " مقفولة محاسبياً (الرصيد + المقفول = الجدول).";
                }

                return text + Environment.NewLine +
                       "البرنامج يطفئ كل شريحة مرّة واحدة فقط.\r\n" +
                       "السبب الأكثر احتمالاً: ترحيلات على حساب الفوائد المؤجلة خارج مسار الإطفاء، أو عكس مباشر لقيوده.";
            }
        }

        /// <summary>
        /// يتحقق من اتساق رصيد حساب الفوائد المؤجلة مع جدول الإطفاء.
        /// لا يُغيّر أي بيانات — قراءة فقط.
        /// </summary>
        public static GovernanceCheck BuildGovernanceCheck()
        {
            GovernanceCheck result = new GovernanceCheck();

            // Separates a missing deferred mapping, matched by its exact message and returned
            // without logging, from any other failure while reading the account, which is logged.
            try
            {
                result.Account = GetDeferredAccount();
            }
            catch (InvalidOperationException ex) when (string.Equals(ex.Message, DeferredAccountMissingMessage, StringComparison.Ordinal))
            {
                result.Resolved = false;
                result.BlockReason = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Resolved = false;
                result.BlockReason = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "التحقق من حساب فوائد الأقساط المؤجلة", MelroliaErrorCategory.Accounting);
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.BuildGovernanceCheck", null, "melrolia_accounts", "التحقق من حساب فوائد الأقساط المؤجلة", null, null, null, MelroliaErrorSeverity.Error);
                return result;
            }

            try
            {
                result.ExpectedBC = ExpectedDeferredBalance();
                Account accountModel = new Account();
                // Reads the account's on-demand balance and flips its sign before comparing; a
                // balance of −150 gives LedgerBC 150.
                decimal ledger = accountModel.GetAccountBalanceOnDemand(result.Account.AccountID);
                // رصيد الفوائد المؤجلة دائن بطبيعته.
                result.LedgerBC = Math.Round(-ledger, 3, MidpointRounding.AwayFromZero);
                // Resolved is set last, so an exception in any of the three reads leaves it false
                // and fills BlockReason instead.
                result.ClosedPortionBC = GetClosedPeriodMitigationBC(result.Account.AccountID);
                result.Resolved = true;
            }
            catch (Exception ex)
            {
                result.Resolved = false;
                result.BlockReason = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "التحقق من توافق فوائد الأقساط المؤجلة", MelroliaErrorCategory.Accounting);
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "InstallmentInterestDeferralService.BuildGovernanceCheck", null, "melrolia_accounts", "التحقق من توافق فوائد الأقساط المؤجلة", null, null, null, MelroliaErrorSeverity.Error);
            }

            return result;
        }

        /// <summary>
        /// صافي حركة القيود الختامية المرحّلة على حساب الفوائد المؤجلة.
        /// </summary>
        private static decimal GetClosedPeriodMitigationBC(int deferredAccountId)
        {
            DatabaseAccess db = new DatabaseAccess();

            // Sums det_reverse minus det_value over the deferred account's lines in heads of
            // ClosingRegHeadType, and appends the PostedEntriesSqlFilter clause for alias h. The
            // account id is a parameter, while the type is a constant in the SQL text.
            string sql = "SELECT COALESCE(SUM(d.det_reverse - d.det_value), 0) FROM melrolia_journal_register_detail d " +
                "INNER JOIN melrolia_journal_register_head h ON h.reg_head_id = d.reg_head_id " +
                "WHERE d.acc_id = @acc AND h.reg_head_type = " + ClosingRegHeadType.ToString() + PostedEntriesSqlFilter.Clause("h");

            object value = db.ExecuteScalar(sql, new MySqlParameter("@acc", MySqlDbType.Int32) { Value = deferredAccountId });

            return value == null || value == DBNull.Value
                ? 0m
                : Math.Round(Convert.ToDecimal(value), 3, MidpointRounding.AwayFromZero);
        }

        private static int GetMappedAccountId(string ruleKey, string missingMessage)
        {
            object value = new DatabaseAccess().ExecuteScalar(
                "SELECT acc_id FROM melrolia_operation_account_rules WHERE rule_key = @ruleKey LIMIT 1",
                new MySqlParameter("@ruleKey", MySqlDbType.VarChar) { Value = ruleKey });

            // No rule row, a NULL, or an id of zero or less all throw the caller's message;
            // otherwise the single row returned by LIMIT 1 is used.
            int accountId = value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            if (accountId <= 0)
            {
                throw new InvalidOperationException(missingMessage);
            }

            return accountId;
        }
    }
}
