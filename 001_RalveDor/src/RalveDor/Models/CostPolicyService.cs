/*
 * Holds the costing policy (WAVG or FIFO) in the single settings row with Id 1 and controls when
 * and how it may change. Reads go through GetState, which caches the loaded row for sixty seconds,
 * and every write path clears that cache so the next read reloads. The policy auto-locks once any
 * stock balance shows movement. After that, ChangePolicy or ChangePolicyGuided demand stronger
 * rights and run a layer rebuild, supplied from outside through the public handler delegates, on
 * the same transaction that rewrites the row. ChangePolicy audits and raises PolicyChanged itself.
 * ChangePolicyGuided hands its work and a cache-clearing callback to
 * DaqiqModeConversionService.Run.
 */
using System;
using System.Data;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    public static class CostPolicyService
    {
        /// <summary>
        /// Raised with the new policy after a change is written. Callers invoke it inside
        /// try/catch, so a throwing subscriber never fails the change, though it stops later
        /// subscribers in the same invocation list from running.
        /// </summary>
        public static event Action<DaqiqCostPolicyCode> PolicyChanged;
        /// <summary>
        /// Rebuilds cost layers for the new policy using the caller's connection and transaction
        /// plus user id and reason. ChangePolicy refuses a locked-policy change while this is null.
        /// </summary>
        public static Action<MySqlConnection, MySqlTransaction, DaqiqCostPolicyCode, int, string> RebuildLayersHandler;
        /// <summary>
        /// Dated variant used by ChangePolicyGuided: it receives the effective-from date and
        /// returns an id that is stored in the conversion context's AdjustmentRegHeadId.
        /// PreviewPolicyConversion reports a blocker while it is null.
        /// </summary>
        public static Func<MySqlConnection, MySqlTransaction, DaqiqCostPolicyCode, int, string, DateTime, int?> RebuildLayersHandlerDated;

        /// <summary>
        /// Guards _cachedState and _cachedStateAt together. The database read in GetState happens
        /// outside this lock, so two callers may load at once, and the later result stays cached.
        /// </summary>
        private static readonly object StateCacheLock = new object();
        private static CostPolicyState _cachedState;
        private static DateTime _cachedStateAt;
        /// <summary>
        /// A cached state older than this is reloaded on the next GetState call, so changes made
        /// from another process show up within sixty seconds.
        /// </summary>
        private static readonly TimeSpan StateCacheTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// WAVG maps to its own label; every other value, FIFO included, gets the second label.
        /// </summary>
        public static string GetPolicyDisplayName(DaqiqCostPolicyCode policy)
        {
            return policy == DaqiqCostPolicyCode.WAVG ? "متوسط مرجّح"
                : "\u0627\u0644\u0648\u0627\u0631\u062F \u0623\u0648\u0644\u0627\u064B \u064A\u0635\u0631\u0641 \u0623\u0648\u0644\u0627\u064B";
        }

        /// <summary>
        /// Runs once before the class is first used and registers InvalidateStateCache with the
        /// database context under this class's key.
        /// </summary>
        static CostPolicyService()
        {
            Classes.MelroliaDatabaseContext.Register("CostPolicyService", InvalidateStateCache);
        }

        /// <summary>
        /// Setting _cachedStateAt to MinValue as well as nulling the state means any later check
        /// sees an expired entry.
        /// </summary>
        public static void InvalidateStateCache()
        {
            lock (StateCacheLock)
            {
                _cachedState = null;
                _cachedStateAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Counts as movement any balance row with a nonzero net quantity, any quantity in or out,
        /// or a nonzero opening quantity. ExecuteScalar yields null when no row matches, which
        /// gives false.
        /// </summary>
        public static bool HasAnyInventoryMovement()
        {
            using (var db = new DatabaseAccess())
            {
                var v = db.ExecuteScalar(@"SELECT 1 FROM daqiq_inventory_stockbalance
                WHERE (InitialQuantity+QuantityIn-QuantityOut) <> 0
                   OR QuantityIn > 0 OR QuantityOut > 0 OR InitialQuantity <> 0
                LIMIT 1");
                return v != null && v != DBNull.Value;
            }
        }

        /// <summary>
        /// With no database applied, it returns a fresh locked FIFO state without touching the
        /// cache, so callers treat the policy as fixed. Otherwise a cached state younger than
        /// StateCacheTtl is returned as the same instance to every caller.
        /// </summary>
        public static CostPolicyState GetState()
        {
            if (!DatabaseAccess.IsDatabaseApplied)
                return new CostPolicyState { Policy = DaqiqCostPolicyCode.FIFO, IsLocked = true };

            lock (StateCacheLock)
            {
                if (_cachedState != null && DateTime.UtcNow - _cachedStateAt < StateCacheTtl)
                    return _cachedState;
            }

            // Loaded outside the lock so a slow query does not hold up other readers.
            var state = LoadState();
            lock (StateCacheLock)
            {
                _cachedState = state;
                _cachedStateAt = DateTime.UtcNow;
            }
            return state;
        }

        /// <summary>
        /// Reads the single settings row and maps its columns. A missing row raises a user-facing
        /// error that the catch filter lets through untouched. Any other failure is logged and
        /// rethrown as a user-facing error, carrying the log id when logging returned one.
        /// </summary>
        private static CostPolicyState LoadState()
        {
            try
            {
                using (var db = new DatabaseAccess())
                {
                    var dt = db.GetData(@"SELECT CostingPolicyCode, CostingPolicyIsLocked, CostingPolicyLockedAt,
                        CostingPolicyEffectiveFrom, CostingPolicyLastChangedBy, CostingPolicyLastChangeReason,
                        CostingPolicyPreviousCode, UpdatedAt FROM daqiq_system_settings WHERE Id = 1 LIMIT 1");
                    if (dt == null || dt.Rows.Count == 0)
                        throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("\u0648\u0631\u062F \u0627\u0644\u0623\u0635\u0646\u0627\u0641 \u0623\u0648\u0644\u0627\u064B \u064A\u0635\u0631\u0641 \u0623\u0648\u0644\u0627\u064B"));

                    var row = dt.Rows[0];
                    return new CostPolicyState
                    {
                        Policy = ParsePolicyCode(Convert.ToString(row["CostingPolicyCode"])),
                        IsLocked = ParseBool(row["CostingPolicyIsLocked"]),
                        LockedAt = ToNullableDate(row["CostingPolicyLockedAt"]),
                        EffectiveFrom = ToNullableDate(row["CostingPolicyEffectiveFrom"]),
                        LastChangedBy = row["CostingPolicyLastChangedBy"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CostingPolicyLastChangedBy"]),
                        LastChangeReason = Convert.ToString(row["CostingPolicyLastChangeReason"]),
                        PreviousPolicyCode = Convert.ToString(row["CostingPolicyPreviousCode"]),
                        UpdatedAt = ToNullableDate(row["UpdatedAt"])
                    };
                }
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                var logId = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Database, nameof(LoadState), null, "CostPolicyService", "CostPolicyService.LoadState", "daqiq_system_settings", "FrmSystemCostingPolicy", "التكلفة");
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر قراءة سياسة احتساب التكلفة." + (string.IsNullOrWhiteSpace(logId) ? string.Empty : " رقم الخطأ: " + logId), ex));
            }
        }

        /// <summary>
        /// With a live transaction, it reads the code with FOR UPDATE, so the settings row stays
        /// locked until the caller's transaction ends and a policy change taking the same lock must
        /// wait. Without one, it falls back to GetEffectivePolicy and the cache.
        /// </summary>
        public static DaqiqCostPolicyCode ReadPolicyForPosting(MySqlTransaction tx)
        {
            if (tx == null || tx.Connection == null)
                return GetEffectivePolicy();
            using (var cmd = new MySqlCommand("SELECT CostingPolicyCode FROM daqiq_system_settings WHERE Id=1 FOR UPDATE", tx.Connection, tx))
            {
                var v = cmd.ExecuteScalar();
                // A missing row or NULL code stops posting with a user-facing error, whereas
                // ParsePolicyCode alone would default it to FIFO.
                if (v == null || v == DBNull.Value)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا يمكن الترحيل بدون تحديد سياسة احتساب التكلفة"));
                return ParsePolicyCode(Convert.ToString(v));
            }
        }

        /// <summary>
        /// Reading the effective policy can auto-lock it: an unlocked state triggers TryAutoLock.
        /// The policy returned is the one read before locking, since locking does not change it.
        /// </summary>
        public static DaqiqCostPolicyCode GetEffectivePolicy()
        {
            var state = GetState();
            if (!state.IsLocked)
                TryAutoLock(state);
            return state.Policy;
        }

        /// <summary>
        /// Locks the policy only when it is unlocked and stock movement exists; COALESCE keeps an
        /// earlier LockedAt. Every exception is logged and swallowed, so callers such as
        /// GetEffectivePolicy continue even when the lock could not be written.
        /// </summary>
        public static void TryAutoLock(CostPolicyState state = null)
        {
            try
            {
                state = state ?? GetState();
                if (state.IsLocked || !HasAnyInventoryMovement())
                    return;

                using (var db = new DatabaseAccess())
                    db.RunSql("UPDATE daqiq_system_settings SET CostingPolicyIsLocked=1, CostingPolicyLockedAt=COALESCE(CostingPolicyLockedAt,NOW()) WHERE Id=1");

                // Clears the cache so the next read sees IsLocked set.
                InvalidateStateCache();
                new AuditTrailService().Log("تقفيل سياسة التكلفة", "FrmSystemCostingPolicy", "التكلفة", "تقفيل تلقائي لسياسة " + GetPolicyDisplayName(state.Policy) + " قبل الحركة", global::App.AppSettings2.Default.CurrentUserID);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "CostPolicyTryAutoLock", null, "CostPolicyService", "CostPolicyService.TryAutoLock");
            }
        }

        /// <summary>
        /// Has two tiers. While the policy is unlocked, edit permission suffices and the row is
        /// updated directly. Once locked, checked in this order, it needs approve or close-period
        /// rights, a verified PIN, a trimmed reason of at least 20 characters, an open fiscal year
        /// with no pending close, a completed backup and a registered RebuildLayersHandler.
        /// Example: the reason "  too short  " trims to 9 characters and fails before the
        /// fiscal-year check.
        /// </summary>
        public static CostPolicyChangeResult ChangePolicy(DaqiqCostPolicyCode newPolicy, int userId, string reason, PermissionRecord permissions, bool pinVerified, bool backupCompleted)
        {
            // Forces a fresh read so the checks below do not rely on a state up to sixty seconds
            // old.
            InvalidateStateCache();
            var state = GetState();

            // Only a repeat of the same policy that already has an effective date is rejected; the
            // same policy with a NULL effective date falls through.
            if (state.Policy == newPolicy && state.EffectiveFrom.HasValue)
                return CostPolicyChangeResult.Fail("السياسة محددة بالفعل.");

            // Movement exists while the policy is unlocked, so it is locked now and the local
            // state is marked locked, sending this call down the stricter path below.
            if (HasAnyInventoryMovement() && !state.IsLocked)
            {
                TryAutoLock(state);
                state.IsLocked = true;
            }

            reason = (reason ?? string.Empty).Trim();

            if (!state.IsLocked)
            {
                if (permissions == null || !permissions.CanEdit)
                    return CostPolicyChangeResult.Fail("لا تملك صلاحية تعديل سياسة احتساب التكلفة.");
                // Before locking, an empty reason is accepted and replaced with a default text.
                if (reason.Length == 0)
                    reason = "ضبط السياسة قبل أي حركة مخزنية";
                UpdatePolicyRow(newPolicy, userId, reason, state, clearEffectiveFrom: false);
                return CostPolicyChangeResult.Ok("تم تسجيل سياسة التكلفة: " + GetPolicyDisplayName(newPolicy));
            }

            if (permissions == null || (!permissions.CanApprove && !permissions.CanClosePeriod))
                return CostPolicyChangeResult.Fail("لا تملك صلاحية تغيير سياسة التكلفة بعد التقفيل.");
            if (!pinVerified)
                return CostPolicyChangeResult.Fail("إعادة إدخال PIN مطلوبة.");
            if (reason.Length < 20)
                return CostPolicyChangeResult.Fail("سبب التغيير يجب ألا يقل عن 20 حرفاً.");

            var checkpoint = GetCheckpointBlocker();
            if (checkpoint != null)
                return CostPolicyChangeResult.Fail(checkpoint);
            if (!backupCompleted)
                return CostPolicyChangeResult.Fail("يجب إكمال نسخة احتياطية من لوحة التحكم قبل التغيير.");
            if (RebuildLayersHandler == null)
                return CostPolicyChangeResult.Fail("خدمة إعادة بناء الطبقات غير مسجلة.");

            // All database work goes through one InTransaction lambda: the row is locked and
            // rechecked, the layers are rebuilt, then the row is rewritten.
            try
            {
                using (var db = new DatabaseAccess())
                    db.InTransaction((conn, tx) =>
                    {
                        using (var check = conn.CreateCommand())
                        {
                            check.Transaction = tx;
                            check.CommandText = "SELECT CostingPolicyCode FROM daqiq_system_settings WHERE Id=1 FOR UPDATE";
                            var current = check.ExecuteScalar();
                            // Compares the locked current code with the policy read before the
                            // checks. If another user changed it in between, the throw leaves the
                            // lambda and the outer catch turns it into a failure result.
                            if (current != null && current != DBNull.Value && ParsePolicyCode(Convert.ToString(current)) != state.Policy)
                                throw new InvalidOperationException("تغيّرت السياسة من مستخدم آخر أثناء التحضير. أعد المحاولة.");
                        }

                        // Given the same connection and transaction as the check and the update,
                        // so its writes share their transaction.
                        RebuildLayersHandler(conn, tx, newPolicy, userId, reason);

                        using (var upd = conn.CreateCommand())
                        {
                            upd.Transaction = tx;
                            // This path clears CostingPolicyEffectiveFrom; only ChangePolicyGuided
                            // stores a date.
                            upd.CommandText = @"UPDATE daqiq_system_settings SET
                                CostingPolicyCode=@Policy, CostingPolicyEffectiveFrom=NULL,
                                CostingPolicyLastChangedBy=@UserId, CostingPolicyLastChangeReason=@Reason
                                WHERE Id=1";
                            upd.Parameters.AddWithValue("@Policy", newPolicy.ToString());
                            upd.Parameters.AddWithValue("@UserId", userId);
                            upd.Parameters.AddWithValue("@Reason", reason);
                            upd.ExecuteNonQuery();
                        }
                    });
            }
            catch (Exception ex)
            {
                // Any failure, including the concurrency check, is logged under the accounting
                // category and returned as a friendly message rather than thrown.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ChangePolicy", null, "CostPolicyService", "CostPolicyService.ChangePolicy");
                return CostPolicyChangeResult.Fail(DaqiqErrorHandling.ToUserFriendlyMessage(ex, "تعذر تغيير سياسة احتساب التكلفة", DaqiqErrorCategory.Accounting));
            }

            // Reached only after the transaction lambda completed without throwing; LogAndNotify
            // clears the cache, writes the audit entry and raises PolicyChanged.
            LogAndNotify(newPolicy, userId, reason, state.Policy);
            return CostPolicyChangeResult.Ok("تم تغيير السياسة إلى " + GetPolicyDisplayName(newPolicy) + " — يُنصح بمراجعة الجرد والتكلفة قبل استخدام التقارير.");
        }

        /// <summary>
        /// Builds a summary for the guided change: blockers for a repeat policy or a missing dated
        /// handler, the count of inventory headers with positive total quantity, and the sum of
        /// their absolute total costs. Query failures become a blocker holding the log id instead
        /// of an exception. The two fixed impact lines are always appended.
        /// </summary>
        public static DaqiqModeConversionPreview PreviewPolicyConversion(DaqiqCostPolicyCode newPolicy)
        {
            InvalidateStateCache();
            var state = GetState();
            var preview = new DaqiqModeConversionPreview
            {
                ModeKey = "CostingPolicy",
                TitleAr = "تغيير سياسة احتساب التكلفة من " + GetPolicyDisplayName(state.Policy) + " إلى " + GetPolicyDisplayName(newPolicy) + ".",
                SuggestedEffectiveFrom = DaqiqModeConversionService.SuggestEffectiveFrom()
            };

            // Unlike ChangePolicy, this check ignores EffectiveFrom, so any repeat of the current
            // policy is a blocker.
            if (state.Policy == newPolicy)
                preview.Blockers.Add("السياسة محددة بالفعل.");
            if (RebuildLayersHandlerDated == null)
                preview.Blockers.Add("خدمة إعادة البناء المؤرخة غير مسجلة.");

            try
            {
                using (var db = new DatabaseAccess())
                {
                    preview.AffectedDocuments = Convert.ToInt64(db.ExecuteScalar(
                        "SELECT COUNT(*) FROM daqiq_inventory_headtran h WHERE h.TotalQuantity > 0") ?? 0L);
                    // COALESCE turns an empty set into 0 so Convert.ToDecimal gets a number. It is
                    // then formatted with invariant culture to two decimals, e.g. 1234.5 becomes
                    // 1,234.50.
                    var valObj = db.ExecuteScalar(@"SELECT COALESCE(SUM(ABS(h.TotalCost)),0)
                        FROM daqiq_inventory_headtran h WHERE h.TotalQuantity > 0");
                    preview.ImpactLines.Add("إجمالي قيمة الحركات المتأخرة ≈ " +
                        Convert.ToDecimal(valObj ?? 0m).ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                var logId = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Database, nameof(PreviewPolicyConversion), null, "CostPolicyService", "CostPolicyService.PreviewPolicyConversion", "daqiq_inventory_headtran");
                preview.Blockers.Add("تعذر تحليل أثر التحويل." + (string.IsNullOrWhiteSpace(logId) ? string.Empty : " رقم الخطأ: " + logId));
            }

            preview.ImpactLines.Add("الأثر: إعادة تسعير وإعادة بناء الطبقات والطبقات المقيّدة للحركات بتاريخ بدء المفعول.");
            preview.ImpactLines.Add("لا يُعاد احتساب بالتحميل مجدداً؛ تُحفظ صور التكلفة المحفوظة سابقاً.");
            return preview;
        }

        /// <summary>
        /// Guided counterpart of ChangePolicy with the same repeat check, auto-lock and unlocked
        /// shortcut, except that edit permission comes from PermissionService for the
        /// costing-policy form rather than from a parameter. Once the policy is locked, the
        /// password, the confirmation text and the rest of the validation are passed to
        /// DaqiqModeConversionService.Run along with the preview, a work callback and a second
        /// callback.
        /// </summary>
        public static CostPolicyChangeResult ChangePolicyGuided(
            DaqiqCostPolicyCode newPolicy,
            DateTime effectiveFrom,
            string reason,
            string currentUserPassword,
            string confirmationText,
            int userId)
        {
            InvalidateStateCache();
            var state = GetState();

            if (state.Policy == newPolicy && state.EffectiveFrom.HasValue)
                return CostPolicyChangeResult.Fail("السياسة محددة بالفعل.");

            if (HasAnyInventoryMovement() && !state.IsLocked)
            {
                TryAutoLock(state);
                state.IsLocked = true;
            }

            reason = (reason ?? string.Empty).Trim();

            if (!state.IsLocked)
            {
                var perm = PermissionService.For(global::App.AppSettings2.FrmSystemCostingPolicy);
                if (perm == null || !perm.CanEdit)
                    return CostPolicyChangeResult.Fail("لا تملك صلاحية تعديل سياسة احتساب التكلفة.");
                UpdatePolicyRow(newPolicy, userId, reason.Length == 0 ? "ضبط السياسة قبل أي حركة مخزنية" : reason, state, clearEffectiveFrom: false);
                return CostPolicyChangeResult.Ok("تم تسجيل سياسة التكلفة: " + GetPolicyDisplayName(newPolicy));
            }

            // The preview is built here and its title reused in the request; its blockers go to
            // Run with it.
            var preview = PreviewPolicyConversion(newPolicy);
            // Captured before Run so the callback compares against the policy read at the start of
            // this call.
            var oldPolicy = state.Policy;

            var result = DaqiqModeConversionService.Run(
                new DaqiqModeConversionRequest
                {
                    ModeKey = "CostingPolicy",
                    TitleAr = preview.TitleAr,
                    EffectiveFrom = effectiveFrom,
                    Reason = reason,
                    CurrentUserPassword = currentUserPassword,
                    ConfirmationText = confirmationText,
                    UserId = userId,
                    AuditActionCode = "CostPolicyChange",
                    DisclosureNoteAr = "تغيير سياسة التكلفة ينشئ صورة تكلفة جديدة حسب تاريخ بدء المفعول دون تعديل صور الماضي."
                },
                preview,
                ctx =>
                {
                    // Same check as ChangePolicy, run on the conversion context's transaction
                    // under FOR UPDATE.
                    using (var check = ctx.Connection.CreateCommand())
                    {
                        check.Transaction = ctx.Transaction;
                        check.CommandText = "SELECT CostingPolicyCode FROM daqiq_system_settings WHERE Id=1 FOR UPDATE";
                        var current = check.ExecuteScalar();
                        if (current != null && current != DBNull.Value && ParsePolicyCode(Convert.ToString(current)) != oldPolicy)
                            throw new InvalidOperationException("تغيّرت السياسة من مستخدم آخر أثناء التحضير. أعد المحاولة.");
                    }

                    // The dated rebuild's returned id is kept on the context as
                    // AdjustmentRegHeadId.
                    ctx.AdjustmentRegHeadId = RebuildLayersHandlerDated(
                        ctx.Connection, ctx.Transaction, newPolicy, userId, reason, ctx.EffectiveFrom);

                    using (var upd = ctx.Connection.CreateCommand())
                    {
                        upd.Transaction = ctx.Transaction;
                        upd.CommandText = @"UPDATE daqiq_system_settings SET
                                CostingPolicyCode=@Policy, CostingPolicyEffectiveFrom=@Eff,
                                CostingPolicyLastChangedBy=@UserId, CostingPolicyLastChangeReason=@Reason
                                WHERE Id=1";
                        upd.Parameters.AddWithValue("@Policy", newPolicy.ToString());
                        // Only the date part is stored, so any time on the chosen effective date
                        // is dropped.
                        upd.Parameters.AddWithValue("@Eff", ctx.EffectiveFrom.Date);
                        upd.Parameters.AddWithValue("@UserId", userId);
                        upd.Parameters.AddWithValue("@Reason", reason);
                        upd.ExecuteNonQuery();
                    }

                    // Adds an old → new policy note to the context's execution notes.
                    ctx.ExecutionNotes.Add("تغيير سياسة التكلفة: "
                        + GetPolicyDisplayName(oldPolicy) + " → " + GetPolicyDisplayName(newPolicy));
                },
                () =>
                {
                    // Second callback: it clears the cache and raises PolicyChanged, swallowing
                    // subscriber errors. This path never calls LogAndNotify; its audit action code
                    // travels in the request instead.
                    InvalidateStateCache();
                    try { PolicyChanged?.Invoke(newPolicy); } catch { }
                });

            // Run's message is passed through for both outcomes.
            if (!result.Success)
                return CostPolicyChangeResult.Fail(result.Message);

            return CostPolicyChangeResult.Ok(result.Message);
        }

        /// <summary>
        /// Direct update used only while the policy is unlocked: no transaction or row lock,
        /// EffectiveFrom set to NULL, then audit and notification through LogAndNotify.
        /// </summary>
        private static void UpdatePolicyRow(DaqiqCostPolicyCode newPolicy, int userId, string reason, CostPolicyState prev, bool clearEffectiveFrom)
        {
            using (var db = new DatabaseAccess())
            {
                db.RunSql(@"UPDATE daqiq_system_settings SET
                    CostingPolicyCode=@Policy, CostingPolicyEffectiveFrom=NULL,
                    CostingPolicyLastChangedBy=@UserId, CostingPolicyLastChangeReason=@Reason
                    WHERE Id=1",
                    new MySqlParameter("@Policy", MySqlDbType.VarChar) { Value = newPolicy.ToString() },
                    new MySqlParameter("@UserId", MySqlDbType.Int32) { Value = userId },
                    new MySqlParameter("@Reason", MySqlDbType.VarChar) { Value = reason });
            }
            LogAndNotify(newPolicy, userId, reason, prev.Policy);
        }

        /// <summary>
        /// Clears the cache before notifying, so subscribers that call GetState see the new policy.
        /// An audit failure is logged and does not stop the event.
        /// </summary>
        private static void LogAndNotify(DaqiqCostPolicyCode newPolicy, int userId, string reason, DaqiqCostPolicyCode oldPolicy)
        {
            InvalidateStateCache();
            try
            {
                new AuditTrailService().Log("CostPolicyChange", "FrmSystemCostingPolicy", "التكلفة",
                    "من " + GetPolicyDisplayName(oldPolicy) + " إلى " + GetPolicyDisplayName(newPolicy) + " - " + reason, userId);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "LogPolicyChange", null, "CostPolicyService", "CostPolicyService.LogPolicyChange");
            }

            try { PolicyChanged?.Invoke(newPolicy); } catch { }
        }

        /// <summary>
        /// Returns null when the fiscal-year state allows a change, otherwise the blocking reason.
        /// It uses the year resolved by DaqiqFiscalYearContext when that id is positive, else the
        /// row flagged current. No row, a closed year, a pending close or any exception each yield
        /// a blocker, so a failed check also blocks.
        /// </summary>
        private static string GetCheckpointBlocker()
        {
            try
            {
                using (var db = new DatabaseAccess())
                {
                    var fyId = DaqiqFiscalYearContext.Resolve();
                    var dt = fyId > 0
                        ? db.GetData("SELECT IsClosed, ClosePendingApproval FROM daqiq_accounting_fiscalyear WHERE Id=@Id LIMIT 1", new MySqlParameter("@Id", MySqlDbType.Int32) { Value = fyId })
                        : db.GetData("SELECT IsClosed, ClosePendingApproval FROM daqiq_accounting_fiscalyear WHERE IsCurrent = b'1' LIMIT 1");
                    if (dt == null || dt.Rows.Count == 0)
                        return "لا توجد سنة مالية حالية.";
                    if (Convert.ToInt32(dt.Rows[0]["IsClosed"]) != 0)
                        return "السنة المالية الحالية مقفلة.";
                    if (ParseBool(dt.Rows[0]["ClosePendingApproval"]))
                        return "طلب تقفيل سنة جاري اعتماده.";
                }
                return null;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "Checkpoint", null, "CostPolicyService", "CostPolicyService.Checkpoint");
                return "تعذر التحقق من حالة النقطة الرجوعية.";
            }
        }

        /// <summary>
        /// Trimmed, case-insensitive match on WAVG; anything else, including null, empty or an
        /// unknown code, becomes FIFO. Example: " wavg " gives WAVG, while "LIFO" gives FIFO.
        /// </summary>
        internal static DaqiqCostPolicyCode ParsePolicyCode(string v)
        {
            return string.Equals((v ?? string.Empty).Trim(), "WAVG", StringComparison.OrdinalIgnoreCase)
                ? DaqiqCostPolicyCode.WAVG
                : DaqiqCostPolicyCode.FIFO;
        }

        /// <summary>
        /// Handles the shapes a MySQL flag can arrive in: bool, a BIT column read as a byte array
        /// (first byte nonzero, so {1} is true), or a number. Null and DBNull are false, and a
        /// value Convert.ToInt64 cannot read throws.
        /// </summary>
        private static bool ParseBool(object v)
        {
            if (v == null || v == DBNull.Value) return false;
            if (v is bool b) return b;
            if (v is byte[] by) return by.Length > 0 && by[0] != 0;
            return Convert.ToInt64(v) != 0;
        }

        /// <summary>
        /// DBNull maps to null; other values go through Convert.ToDateTime.
        /// </summary>
        private static DateTime? ToNullableDate(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            return Convert.ToDateTime(v);
        }
    }
}
